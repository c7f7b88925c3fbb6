/*
 * Asks whether to make a new data folder (OK) or use an existing one (Yes); newFolderSelectedP is
 * true only for the first, so Yes and Cancel both give false.
 */
using System.Windows.Forms;

namespace dlman;

public class SelectInitializationView : Form {
    public SelectInitializationView() {
        DlManApp.layoutView(this, "データフォルダを選んでください。",
                            DlManApp.dialogButton(this, "新しいデータフォルダを作成する", DialogResult.OK),
                            DlManApp.dialogButton(this, "既存のデータフォルダを使用する", DialogResult.Yes),
                            DlManApp.dialogButton(this, "キャンセル", DialogResult.Cancel));
    }

    public bool newFolderSelectedP() {
        return this.DialogResult == DialogResult.OK;
    }
}
