/*
 * Lets the user choose the data folder by typing or browsing. OK writes a changed folder to the
 * settings file at once and sets the flag that needRebootP returns; the tables already loaded are
 * not read again here, and keeping the same folder sets nothing.
 */
using System.Windows.Forms;

namespace dlman;

public class PreferenceView : Form {
    private bool need_reboot_p = false;

    public unsafe PreferenceView(DlManApp app) {
        TextBox folder_box = new TextBox();
        folder_box.Text = DlManNative.data_folder;
        folder_box.Width = 400;
        DlManApp.layoutView(this, "データフォルダ", folder_box, DlManApp.dialogButton(this, "参照", DialogResult.None, (sender, e) => {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK) {
                folder_box.Text = dialog.SelectedPath;
            }
        }), DlManApp.dialogButton(this, "OK", DialogResult.OK, (sender, e) => {
            if (folder_box.Text != DlManNative.data_folder) {
                DlManNative.setDataFolder(app.getAppModel(), folder_box.Text);
                this.need_reboot_p = true;
            }
        }), DlManApp.dialogButton(this, "キャンセル", DialogResult.Cancel));
    }

    public bool needRebootP() {
        return this.need_reboot_p;
    }
}
