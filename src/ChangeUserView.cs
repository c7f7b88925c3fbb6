/*
 * Lets the user add users and pick the current one in a dialog. The list box is filled from the
 * user table in row order, so a selected index leads back to the same row and its id. 追加 saves a
 * user and refills the list without closing the dialog.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace dlman;

public class ChangeUserView : Form {
    private ListBox user_list = new ListBox();
    private bool user_changed_p = false;

    public ChangeUserView(DlManApp app) {
        TextBox name_box = new TextBox();
        TextBox password_box = new TextBox();
        password_box.UseSystemPasswordChar = true;
        DlManApp.layoutView(this, "利用者", this.user_list, "ID", name_box, "パスワード", password_box,
                            DlManApp.dialogButton(this, "追加", DialogResult.None, (sender, e) => {
            DlManNative.addUser(name_box.Text, password_box.Text);
            this.updateUserList();
        }), DlManApp.dialogButton(this, "変更", DialogResult.OK, (sender, e) => {
            if (this.user_list.SelectedIndex >= 0) {
                app.changeUser((int)DlManNative.rows("user").ElementAt(this.user_list.SelectedIndex)["id"]);
                this.user_changed_p = true;
            }
        }), DlManApp.dialogButton(this, "キャンセル", DialogResult.Cancel));
    }

    /// <summary>
    /// Refills the list from the table and returns false if reading the rows throws; in that case
    /// the list may be left empty.
    /// </summary>
    public bool updateUserList() {
        try {
            this.user_list.Items.Clear();
            this.user_list.Items.AddRange(DlManNative.rows("user").Select(r => r["name"]).ToArray());
            return true;
        }
        catch (Exception) {
            return false;
        }
    }

    public bool userChangedP() {
        return this.user_changed_p;
    }
}
