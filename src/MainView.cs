/*
 * The main window: one tab per bookshelf of the current user listing its titles, download and
 * remove buttons, and a menu for the other tasks. Tabs are built in bookshelves order, so a tab's
 * index is the bookshelf's index, and each list item keeps its title id in Tag for selectedTitles.
 * fillTabs rebuilds everything from the tables, so each action that changes data calls it or
 * updateMainViewBookshelfTabs afterwards.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace dlman;

public class MainView : Form {
    private DlManApp app;
    private TabControl tabs = new TabControl();

    public MainView(DlManApp app) {
        this.app = app;
        MenuStrip menu = new MenuStrip();
        ToolStripMenuItem items = new ToolStripMenuItem("メニュー");
        menu.Items.Add(items);
        // Menu items keep this order because the tests reach them by position, e.g. 著作権情報 is 8 and
        // 進捗テスト is 9.
        this.addItem(items, "利用者の変更", () => {
            // Logs in again and rebuilds the tabs only when showChangeUserView returns true.
            if (app.showChangeUserView()) {
                app.connect();
                app.updateMainViewBookshelfTabs();
            }
        });
        this.addItem(items, "設定", app.showSettingView);
        this.addItem(items, "本だなの作成", () => {
            app.showNewBookshelfView();
            app.updateMainViewBookshelfTabs();
        });
        this.addItem(items, "本だなの設定", () => {
            int index = this.tabs.SelectedIndex;
            if (index >= 0) {
                // Passes the real_p of the bookshelf behind the selected tab.
                app.showBookshelfSettingView(index, (bool)DlManNative.bookshelves()[index]["real_p"]);
                app.updateMainViewBookshelfTabs();
            }
        });
        this.addItem(items, "ポータブルデータへの書き出し", () => this.withPath(new FolderBrowserDialog(), app.exportPortableData));
        this.addItem(items, "ポータブルデータの取り込み", () => this.withPath(new FolderBrowserDialog(), app.importPortableData));
        this.addItem(items, "タイトルの取り込み", () => this.withPath(new OpenFileDialog(), app.importPortableDataTitle));
        this.addItem(items, "初期化", app.reset);
        this.addItem(items, "著作権情報", app.showCopyrightView);
        this.addItem(items, "進捗テスト", app.testProgress);

        FlowLayoutPanel buttons = new FlowLayoutPanel();
        buttons.Dock = DockStyle.Bottom;
        buttons.AutoSize = true;
        buttons.Controls.Add(DlManApp.dialogButton(this, "ダウンロード", DialogResult.None,
                                                   (sender, e) => this.downloadSelectedTitles()));
        buttons.Controls.Add(DlManApp.dialogButton(this, "削除", DialogResult.None,
                                                   (sender, e) => this.removeSelectedTitles()));
        this.tabs.Dock = DockStyle.Fill;
        // WinForms docks the last control first, so the menu takes the top, the buttons take the
        // bottom, and the filled tabs, first in this list, take the rest.
        this.Controls.AddRange(new Control[] {this.tabs, buttons, menu});
        this.MainMenuStrip = menu;
        this.Text = "デイジーポッド６．２";
        this.ClientSize = new Size(640, 400);
        this.fillTabs();
    }

    private void addItem(ToolStripMenuItem items, string text, Action action) {
        items.DropDownItems.Add(text, null, (sender, e) => action());
    }

    private void withPath(CommonDialog dialog, Func<string, bool> job) {
        if (dialog.ShowDialog() == DialogResult.OK) {
            // A folder dialog gives SelectedPath and an open-file dialog gives FileName; a failed
            // job has already shown its error, so its result is dropped.
            job((dialog as FolderBrowserDialog)?.SelectedPath ?? ((OpenFileDialog)dialog).FileName);
            this.fillTabs();
        }
    }

    private void fillTabs() {
        this.tabs.TabPages.Clear();
        foreach (DataRow bookshelf in DlManNative.bookshelves()) {
            ListView list = new ListView();
            list.View = View.Details;
            list.FullRowSelect = true;
            list.Dock = DockStyle.Fill;
            foreach (string column in new[] {"名前", "教科", "ルビ", "状態"}) {
                list.Columns.Add(column, 150);
            }
            // Empty entries from splitting an empty titles string are skipped.
            foreach (string id in ((string)bookshelf["titles"]).Split(',').Where(t => t != "")) {
                string[] title = DlManNative.titleInfo(id);
                ListViewItem item = new ListViewItem(new[] {title[1], title[2], title[3],
                    DlManNative.downloadedIndex(id) < 0 ? "" : "ダウンロード済み"});
                item.Tag = id;
                list.Items.Add(item);
            }
            TabPage page = new TabPage((string)bookshelf["name"]);
            page.Controls.Add(list);
            this.tabs.TabPages.Add(page);
        }
    }

    private string[] selectedTitles() {
        // With no tab nothing is selected; otherwise the ListView is the tab page's only control.
        return this.tabs.SelectedTab == null ? new string[0] :
            ((ListView)this.tabs.SelectedTab.Controls[0]).SelectedItems.Cast<ListViewItem>()
            .Select(item => (string)item.Tag).ToArray();
    }

    private void downloadSelectedTitles() {
        // Titles already downloaded are skipped. The loop stops at the first title that isn't in
        // the online list or that fails, so at most one error box shows.
        foreach (string id in this.selectedTitles().Where(id => DlManNative.downloadedIndex(id) < 0)) {
            int index = DlManNative.online_books.FindIndex(b => b[0] == id);
            if (index < 0 || this.app.downloadTitle(index) == false) {
                break;
            }
        }
        this.fillTabs();
    }

    private unsafe void removeSelectedTitles() {
        // removeTitles removes one row after another, so the later rows go first.
        int[] indexes = this.selectedTitles().Select(DlManNative.downloadedIndex)
            .Where(i => i >= 0).OrderByDescending(i => i).ToArray();
        fixed (int *index = indexes) {
            this.app.removeTitles(indexes.Length, index);
        }
        this.fillTabs();
    }
}
