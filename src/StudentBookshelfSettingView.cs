/*
 * Edits a bookshelf's name and titles, or makes a new bookshelf when index is negative. For a
 * student bookshelf the titles offered are the online ones, then the downloaded ones, then any
 * left on the bookshelf, each listed once. For the real bookshelf only its own titles are offered,
 * checked and disabled, so OK saves them unchanged.
 */
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace dlman;

public class StudentBookshelfSettingView : Form {
    public StudentBookshelfSettingView(DlManApp app, int index) : this(app, index, false) {
    }

    protected StudentBookshelfSettingView(DlManApp app, int index, bool real_p) {
        DataRow bookshelf = index < 0 ? null : DlManNative.bookshelves()[index];
        string[] titles = bookshelf == null ? new string[0] :
            ((string)bookshelf["titles"]).Split(',').Where(t => t != "").ToArray();
        string[] ids = real_p ? titles : DlManNative.online_books.Select(b => b[0])
            .Concat(DlManNative.rows("book").Select(r => (string)r["id"])).Concat(titles).Distinct().ToArray();
        TextBox name_box = new TextBox();
        name_box.Text = bookshelf == null ? "" : (string)bookshelf["name"];
        CheckedListBox title_list = new CheckedListBox();
        title_list.Width = 400;
        title_list.Enabled = real_p == false;
        title_list.CheckOnClick = true;
        foreach (string id in ids) {
            title_list.Items.Add(DlManNative.titleInfo(id)[1], titles.Contains(id));
        }
        DlManApp.layoutView(this, "本だなの名前", name_box, "タイトル", title_list,
                            DlManApp.dialogButton(this, "OK", DialogResult.OK, (sender, e) => DlManNative.setBookshelf(
                                index, name_box.Text, string.Join(",", title_list.CheckedIndices.Cast<int>().Select(i => ids[i])))),
                            DlManApp.dialogButton(this, "キャンセル", DialogResult.Cancel));
    }
}
