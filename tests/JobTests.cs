/*
 * Runs the program end to end against a Python server on port 8181, with each run's settings and
 * data under a fresh temporary folder reached through XDG_CONFIG_HOME. Dialogs are answered
 * through on, which hooks Application.Idle before the call that shows them, because a modal loop
 * doesn't return until its dialog is closed. Most tests get a ready program from start, drive the
 * views, the app or DlManNative directly, and then check the tables and files on disk, often after
 * restart to see what was saved.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using dlman;
using Jr;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The tests run one at a time, each with its own settings, data folder and stand-in server,
// serving a copy of stubs/.
public unsafe class JobTests : IDisposable {
    /// <summary>
    /// Static and reset by each constructor; the assembly attribute keeps tests from running at the
    /// same time.
    /// </summary>
    static string home;
    Process server;
    DlManApp app;

    public JobTests() {
        home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // On Unix, .NET takes the application-data folder from XDG_CONFIG_HOME, so the settings
        // file lands in home/dlman/settings.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        foreach (string file in Directory.GetFiles("../../../../stubs", "*", SearchOption.AllDirectories)) {
            // Substring(11) drops the leading ../../../.., so ../../../../stubs/server.py is
            // copied to home/stubs/server.py.
            Directory.CreateDirectory(Path.GetDirectoryName(home + file.Substring(11)));
            File.Copy(file, home + file.Substring(11));
        }
        this.serve();
    }

    void serve() {
        this.server = Process.Start("python3", home + "/stubs/server.py 8181");
        // Polls every 50 ms until the server accepts a connection, with no time limit.
        while (true) {
            try {
                new TcpClient("127.0.0.1", 8181).Close();
                break;
            }
            catch (SocketException) {
                Thread.Sleep(50);
            }
        }
    }

    public void Dispose() {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) {
            form.Close();
        }
        this.app?.Dispose();
        this.stopServer();
    }

    void stopServer() {
        if (this.server.HasExited == false) {
            this.server.Kill();
            this.server.WaitForExit();
        }
    }

    // The program with data folder "data", user taro logged in and the online list fetched.
    void start(string folder = "data", int downloads = 0) {
        this.settings(folder);
        DlManNative.loadDataFolder(this.app.getAppModel());
        // On the fresh table taro gets id 1, which changeUser then selects.
        DlManNative.addUser("taro", "pass1");
        this.app.changeUser(1);
        this.app.connect();
        for (int i = 0; i < downloads; ++i) {
            Assert.True(this.app.downloadTitle(i));
        }
    }

    void settings(string folder) {
        Directory.CreateDirectory(home + "/dlman");
        File.WriteAllText(home + "/dlman/settings", home + "/" + folder);
        this.app = new DlManApp();
    }

    void restart() {
        this.app.Dispose();
        // Replaces the program with a new DlManApp over the same settings and data folder.
        this.app = new DlManApp();
    }

    // Does the step on the next form of type T (and class name) that shows, as a user would.
    static void on<T>(Action<T> step, string name = null) where T : Form {
        EventHandler idle = null;
        idle = (sender, e) => {
            T form = Application.OpenForms.OfType<T>().FirstOrDefault(
                f => f.Visible && f.Tag == null && (name == null || f.GetType().Name == name));
            if (form != null) {
                Application.Idle -= idle;
                form.Tag = "done";
                step(form);
            }
        };
        Application.Idle += idle;
    }

    static T at<T>(Control view, int n) where T : Control {
        // Controls[0] is the panel from layoutView, so n counts only the controls of type T in it;
        // e.g. the second TextBox is the password box.
        return view.Controls[0].Controls.OfType<T>().ElementAt(n);
    }

    static ListView list(MainView view) {
        return (ListView)view.Controls.OfType<TabControl>().First().TabPages[0].Controls[0];
    }

    static string[] texts(ListView list) {
        // The name plus the status column, e.g. さんすう１ダウンロード済み.
        return list.Items.Cast<ListViewItem>().Select(i => i.Text + i.SubItems[3].Text).ToArray();
    }

    bool downloaded(string id) {
        return DlManNative.downloadedIndex(id) >= 0 && File.Exists(DlManNative.bookFolder(id) + "/ncc.html");
    }

    [Fact]
    public void firstStartMakesTheDataFolderAndTheChosenUserLogsIn() {
        this.settings("new");
        // The new folder has no data yet, so the choice dialog comes first; its accept button is
        // the new-folder one.
        on<SelectInitializationView>(view => view.AcceptButton.PerformClick());
        on<ChangeUserView>(view => {
            foreach (string user in new[] {"taro pass1", "hanako pass2"}) {
                at<TextBox>(view, 0).Text = user.Split(' ')[0];
                at<TextBox>(view, 1).Text = user.Split(' ')[1];
                at<Button>(view, 0).PerformClick();
            }
            // Index 1 is hanako, the second user added.
            at<ListBox>(view, 0).SelectedIndex = 1;
            view.AcceptButton.PerformClick();
        });
        string[] titles = null;
        on<MainView>(view => {
            titles = texts(list(view));
            view.Close();
        });
        this.app.run();
        // The list shows the online titles of the real bookshelf, none of them downloaded yet.
        Assert.Equal(new[] {"さんすう１", "こくご１"}, titles);
        this.restart();
        Assert.True(DlManNative.dataFolderExistsP(this.app.getAppModel()));
        // After restart, the chosen user is read back from the app table.
        Assert.Equal("hanako", DlManNative.currentUser()["name"]);
    }

    [Fact]
    public void progressTestAndCopyrightCloseAgain() {
        this.start();
        MainView view = new MainView(this.app);
        view.Show();
        bool copyright_p = false;
        on<CopyrightView>(copyright => {
            copyright_p = true;
            copyright.AcceptButton.PerformClick();
        });
        ToolStripItemCollection items = ((ToolStripMenuItem)view.MainMenuStrip.Items[0]).DropDownItems;
        // Item 8 is 著作権情報, answered by the handler above; item 9 is 進捗テスト, whose progress dialog
        // must close on its own.
        items[8].PerformClick();
        items[9].PerformClick();
        Assert.True(copyright_p);
        Assert.Empty(Application.OpenForms.OfType<ProgressView>());
    }

    [Fact]
    public void titlesAreDownloadedAndRemoved() {
        this.start();
        MainView view = new MainView(this.app);
        view.Show();
        list(view).Items[0].Selected = list(view).Items[1].Selected = true;
        ((Button)view.Controls[1].Controls[0]).PerformClick();
        Assert.Equal(new[] {"さんすう１ダウンロード済み", "こくご１ダウンロード済み"}, texts(list(view)));
        this.restart();
        Assert.True(this.downloaded("B001") && this.downloaded("B002"));
        list(view).Items[0].Selected = true;
        ((Button)view.Controls[1].Controls[1]).PerformClick();
        Assert.False(Directory.Exists(DlManNative.bookFolder("B001")) || DlManNative.downloadedIndex("B001") >= 0);
        Assert.True(this.downloaded("B002"));
    }

    [Fact]
    public void bookshelvesAreMadeAndSet() {
        this.start();
        // Handlers are set before the call that shows their dialog. This one fills the dialog from
        // showNewBookshelfView, checking B001 and B002.
        on<StudentBookshelfSettingView>(view => {
            at<TextBox>(view, 0).Text = "s1";
            at<CheckedListBox>(view, 0).SetItemChecked(0, true);
            at<CheckedListBox>(view, 0).SetItemChecked(1, true);
            view.AcceptButton.PerformClick();
        });
        this.app.showNewBookshelfView();
        // This one edits bookshelf 1, s1, for showBookshelfSettingView(1, false): it renames it s2
        // and unchecks B001.
        on<StudentBookshelfSettingView>(view => {
            at<TextBox>(view, 0).Text = "s2";
            at<CheckedListBox>(view, 0).SetItemChecked(0, false);
            view.AcceptButton.PerformClick();
        });
        this.app.showBookshelfSettingView(1, false);
        // This one renames the real bookshelf, whose titles can't be changed.
        on<BookshelfSettingView>(view => {
            at<TextBox>(view, 0).Text = "r";
            view.AcceptButton.PerformClick();
        });
        this.app.showBookshelfSettingView(0, true);
        this.restart();
        // The real bookshelf comes first and keeps the online ids, B001,B002.
        Assert.Equal("r B001,B002 s2 B002", string.Join(" ", DlManNative.bookshelves().Select(b => b["name"] + " " + b["titles"])));
    }

    [Fact]
    public void resetDeletesUsersAndTitles() {
        this.start("data", 1);
        DlManApp.Main(new[] {"/reset"});
        Assert.False(File.Exists(home + "/data/data.dp6") || Directory.Exists(home + "/data/books"));
        Assert.True(File.Exists(home + "/dlman/settings"));
    }

    [Fact]
    public void portableDataIsExportedAndImported() {
        this.start("data", 2);
        Assert.True(this.app.exportPortableData(home));
        this.app.Dispose();
        this.start("data2");
        Assert.True(this.app.importPortableData(home));
        // A second import of the same data adds nothing.
        Assert.True(this.app.importPortableData(home));
        Assert.Equal(2, DlManNative.rows("book").Count());
        Assert.True(this.downloaded("B001") && this.downloaded("B002"));
        DlManStatus status;
        // A folder that is not exported portable data fails with code 40.
        Assert.False(DlManNative.importSbdd(this.app.getAppModel(), home + "/stubs", &status));
        Assert.Equal(40, status.code);
    }

    [Fact]
    public void aTitleZipIsImported() {
        this.start();
        ZipFile.CreateFromDirectory(home + "/stubs/books/B001", home + "/T9.zip");
        Assert.True(this.app.importPortableDataTitle(home + "/T9.zip"));
        Assert.True(this.downloaded("T9"));
        // The imported id joins the real bookshelf after the online ids.
        Assert.Equal("B001,B002,T9", DlManNative.bookshelves()[0]["titles"]);
        DlManStatus status;
        Assert.False(DlManNative.importPortableDataTitle(this.app.getAppModel(), home + "/stubs/users.tsv", &status));
        Assert.Equal(30, status.code);
        // A file that is no zip fails with 30 and adds no row, so only T9 remains.
        Assert.Single(DlManNative.rows("book"));
    }

    [Fact]
    public void juniorModeNeedsTheSetup() {
        // With no settings written, runJr shows a message box, which this handler closes, and Main
        // returns 1.
        on<Form>(message => message.Close(), "MessageBoxForm");
        Assert.Equal(1, DlManApp.Main(new[] {"/jr"}));
    }

    [Fact]
    public void juniorModeShowsABookshelfInChildrensWords() {
        this.start("data", 2);
        DlManNative.setBookshelf(-1, "s1", "B002");
        string[] titles = null;
        // Button 0 is the real bookshelf with both titles and button 1 is s1 with only B002, hence
        // Skip(choice).
        foreach (int choice in new[] {0, 1}) {
            on<JrSelectionView>(view => at<Button>(view, choice).PerformClick());
            on<JrBookshelfView>(view => {
                titles = at<ListBox>(view, 0).Items.Cast<string>().ToArray();
                view.Close();
            });
            Assert.True(this.app.runJr());
            Assert.Equal(new[] {"さんすう　さんすう１　ルビ：ぜんぶ", "こくご　こくご１　ルビ：あり"}.Skip(choice), titles);
        }
        titles = null;
        // Button 2 is やめる: no bookshelf view opens, so titles stays null, yet runJr still
        // succeeds.
        on<JrSelectionView>(view => at<Button>(view, 2).PerformClick());
        on<JrBookshelfView>(view => titles = new string[0]);
        Assert.True(this.app.runJr());
        Assert.Null(titles);
    }

    [Fact]
    public void titlesTheListNoLongerHasAreRemovedAndFailuresKeepTheRest() {
        this.start("data", 2);
        // Keeps only the first title in the server's list, so B002 is dropped at the next connect.
        File.WriteAllLines(home + "/stubs/books.tsv", File.ReadAllLines(home + "/stubs/books.tsv").Take(1));
        this.app.connect();
        Assert.False(this.downloaded("B002"));
        DlManStatus status;
        Assert.False(DlManNative.networkLogin(&this.app.getAppModel()->model, "taro", "wrong", &status));
        // A wrong password gets a response from the server, hence 21.
        Assert.Equal(21, status.code);
        this.stopServer();
        Assert.False(DlManNative.downloadZipAndUnzip(this.app.getAppModel(), 0, &status));
        // With the server stopped there is no response, hence 20, and no row is added.
        Assert.Equal(20, status.code);
        Assert.Single(DlManNative.rows("book"));
        this.serve();
        // Without books.tsv the list fetch fails, so its message box is closed and no downloaded
        // title is removed.
        File.Delete(home + "/stubs/books.tsv");
        this.restart();
        on<Form>(message => message.Close(), "MessageBoxForm");
        this.app.connect();
        Assert.True(this.downloaded("B001"));
    }

    [Fact]
    public void theDataFolderIsChosenForTheNextStart() {
        this.start();
        PreferenceView same = new PreferenceView(this.app);
        same.Show();
        same.AcceptButton.PerformClick();
        Assert.False(same.needRebootP());
        PreferenceView view = new PreferenceView(this.app);
        view.Show();
        at<TextBox>(view, 0).Text = home + "/other";
        view.AcceptButton.PerformClick();
        Assert.True(view.needRebootP());
        this.restart();
        Assert.False(DlManNative.dataFolderExistsP(this.app.getAppModel()));
        // The test expects a never-written other.dp6 to leave the chosen folder in place, and the
        // real data.dp6 to bring back the old data, which the next start finds.
        this.app.setDbPath(home + "/data/other.dp6");
        Assert.Equal(home + "/other", DlManNative.data_folder);
        this.app.setDbPath(home + "/data/data.dp6");
        this.restart();
        Assert.True(DlManNative.dataFolderExistsP(this.app.getAppModel()));
    }
}
