using System.Windows.Forms;

namespace dlman;

// The data folder; a new one takes effect at the next start.
public class PreferenceView : Form {
    private bool need_reboot_p = false;

    public unsafe PreferenceView(DlManApp app) {
        TextBox folder_box = new TextBox();
        folder_box.Text = DlManNative.dataFolder();
        folder_box.Width = 400;
        Button browse_button = new Button();
        browse_button.Text = "参照";
        browse_button.Click += (sender, e) => {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK) {
                folder_box.Text = dialog.SelectedPath;
            }
        };
        Button ok_button = DlManApp.dialogButton(this, "OK", DialogResult.OK);
        ok_button.Click += (sender, e) => {
            if (folder_box.Text != DlManNative.dataFolder()) {
                DlManNative.setDataFolder(app.getAppModel(), folder_box.Text);
                this.need_reboot_p = true;
            }
        };
        DlManApp.layoutView(this, "データフォルダ", folder_box, browse_button, ok_button,
                            DlManApp.dialogButton(this, "キャンセル", DialogResult.Cancel));
    }

    public bool needRebootP() {
        return this.need_reboot_p;
    }
}
