/*
 * Offers one large button per bookshelf of the current user, in bookshelves order, and records
 * which one was pressed. Each button saves its index and real_p and closes the dialog with OK; やめる
 * leaves the index at -1.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using dlman;

namespace Jr;

public class JrSelectionView : Form {
    /// <summary>
    /// Stays -1 until a bookshelf button is pressed.
    /// </summary>
    private int bookshelf_index = -1;
    private bool real_p = false;

    public JrSelectionView(DlManApp app) {
        this.Font = new Font(this.Font.FontFamily, 24);
        Button[] buttons = DlManNative.bookshelves().Select((bookshelf, i) => {
            return DlManApp.dialogButton(this, (string)bookshelf["name"], DialogResult.OK, (sender, e) => {
                this.bookshelf_index = i;
                this.real_p = (bool)bookshelf["real_p"];
            });
        }).ToArray();
        DlManApp.layoutView(this, buttons.Concat(new[] {
            DlManApp.dialogButton(this, "やめる", DialogResult.Cancel)}).ToArray());
        this.Text = "デイジーポッド６．２ジュニア";
    }

    public int selectedBookshelfIndex() {
        return this.bookshelf_index;
    }

    public bool selectedRealP() {
        return this.real_p;
    }
}
