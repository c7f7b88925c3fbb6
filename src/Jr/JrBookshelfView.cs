/*
 * Shows, in large type, the downloaded titles of one bookshelf of the current user. Each title is
 * one line: its kyouka and ruby in the words getJrKyoukaName and getJrRubyName give, with the
 * title's name between them.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using dlman;

namespace Jr;

public class JrBookshelfView : Form {
    public JrBookshelfView(DlManApp app, int bookshelf_index, bool real_p) {
        this.Font = new Font(this.Font.FontFamily, 24);
        ListBox title_list = new ListBox();
        title_list.Size = new Size(800, 400);
        foreach (string id in ((string)DlManNative.bookshelves()[bookshelf_index]["titles"]).Split(',')
                 .Where(id => DlManNative.downloadedIndex(id) >= 0)) {
            string[] title = DlManNative.titleInfo(id);
            title_list.Items.Add(app.getJrKyoukaName(title[2]) + "　" + title[1] + "　ルビ：" +
                                 app.getJrRubyName(title[3]));
        }
        DlManApp.layoutView(this, title_list, DlManApp.dialogButton(this, "とじる", DialogResult.OK));
        // Set after layoutView, which sets its own title.
        this.Text = "デイジーポッド６．２ジュニア";
    }
}
