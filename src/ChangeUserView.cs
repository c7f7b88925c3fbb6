using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace dlman;

// The users of this PC: add one, or change to the selected one.
public class ChangeUserView : Form {
    private ListBox user_list = new ListBox();
    private bool user_changed_p = false;

    public ChangeUserView(DlManApp app) {
        TextBox name_box = new TextBox();
        TextBox password_box = new TextBox();
        password_box.UseSystemPasswordChar = true;
        Button add_button = new Button();
        add_button.Text = "追加";
        add_button.Click += (sender, e) => {
            DlManNative.addUser(name_box.Text, password_box.Text);
            this.updateUserList();
        };
        Button change_button = DlManApp.dialogButton(this, "変更", DialogResult.OK);
        change_button.Click += (sender, e) => {
            if (this.user_list.SelectedIndex >= 0) {
                app.changeUser((int)DlManNative.rows("user").ElementAt(this.user_list.SelectedIndex)["id"]);
                this.user_changed_p = true;
            }
        };
        DlManApp.layoutView(this, "利用者", this.user_list, "ID", name_box, "パスワード", password_box, add_button,
                            change_button, DlManApp.dialogButton(this, "キャンセル", DialogResult.Cancel));
    }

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
