using System.Windows.Forms;

namespace dlman;

// The first start's question: make a new data folder, or use an existing one.
public class SelectInitializationView : Form {
    private RadioButton new_button = new RadioButton();

    public SelectInitializationView() {
        RadioButton existing_button = new RadioButton();
        this.new_button.Text = "新しいデータフォルダを作成する";
        this.new_button.Checked = true;
        existing_button.Text = "既存のデータフォルダを使用する";
        this.new_button.AutoSize = existing_button.AutoSize = true;
        DlManApp.layoutView(this, this.new_button, existing_button,
                            DlManApp.dialogButton(this, "OK", DialogResult.OK),
                            DlManApp.dialogButton(this, "キャンセル", DialogResult.Cancel));
    }

    public bool newFolderSelectedP() {
        return this.new_button.Checked;
    }
}
