/*
 * Wraps a native application model behind a WinForms front end. The constructor gets a model
 * pointer from DlManNative, and most methods either pass that pointer to native calls or open
 * modal dialogs that receive this object. Long-running work follows one pattern: a method stores
 * an unstarted thread in progress_thread, then creates and modally shows a ProgressView. When
 * startProgressThread is called, it starts that thread with this object as the argument. The
 * static bridge casts it back and runs the worker, which exchanges data through progress_data and
 * ends with progressFinished on the view. Lookup helpers map subject and ruby labels to kana
 * wording for the junior views.
 */
using dlman;
using System.Threading;
using System;
using System.Windows.Forms;
using System.IO;

public partial class DlManApp : IDisposable {
    /// <summary>
    /// Pointer returned by createAppModel. Every native call here passes either it or its model
    /// member, so it must stay valid for the whole life of this object.
    /// </summary>
    private unsafe DlManAppModel* app_model;
    /// <summary>
    /// Set only by showSettingView, just before Application.Exit. Callers polling forceAppClose can
    /// then tell a forced shutdown from an ordinary close.
    /// </summary>
    private bool force_app_close_p;
    /// <summary>
    /// Set by setRecreateMainViewP and updateMainViewBookshelfTabs, and read through
    /// recreateMainViewP. The owner of the main view uses it to decide whether to build the view
    /// again after it closes.
    /// </summary>
    private bool recreate_main_view_p;
    /// <summary>
    /// Holds a thread created, but not started, by the dialog-opening methods. startProgressThread
    /// starts it only when this is non-null.
    /// </summary>
    private System.Threading.Thread progress_thread;
    private dlman.ProgressView progress_view;
    /// <summary>
    /// Untyped buffer shared with worker threads. Each worker casts it to its own struct
    /// (NetworkLoginWorkerData, GetOnlineBookListWorkerData), so it must point at the struct the
    /// started worker expects.
    /// </summary>
    private unsafe ProgressWorkerData *progress_data;
    private dlman.MainView main_view;

    /// <summary>
    /// Only the model is created natively. Every other field starts cleared, so startProgressThread
    /// does nothing until a progress method has prepared a thread.
    /// </summary>
    public unsafe DlManApp() {
        this.app_model = DlManNative.createAppModel();
        this.force_app_close_p = false;
        this.recreate_main_view_p = false;
        this.progress_thread = null;
        this.progress_data = null;
        this.main_view = null;
    }

    private void destroy() {
        DlManNative.destroyAppModel();
    }

    public unsafe DlManAppModel *getAppModel() {
        return this.app_model;
    }

    public bool forceAppClose() {
        return this.force_app_close_p;
    }

    public bool recreateMainViewP() {
        return this.recreate_main_view_p;
    }

    public void setRecreateMainViewP() {
        this.recreate_main_view_p = true;
    }

    /// <summary>
    /// Shows an OK/Cancel warning first, and Cancel leaves everything untouched. On OK the native
    /// model is reset and a completion notice is shown. DlManNative.exit is then called with 0, and
    /// the notice asks the user to start the application again.
    /// </summary>
    public unsafe void reset() {
        const String message =
            "初期化を行うと全ての利用者情報とダウンロード済みの\nデイジー教科書のデータが削除されます。\n" +
            "初期化を行ってもよろしいですか？\n\n" +
            "なお、再生プレイヤーを起動している場合には、[OK]\nボタンを押す前に全ての再生プレイヤーソフトウェア\n" +
            "を終了してください。";
        const String title = "警告";

        DialogResult button =
            MessageBox.Show(message, title,
                            MessageBoxButtons.OKCancel,
                            MessageBoxIcon.Exclamation);
        if (button == DialogResult.OK) {
            DlManNative.resetAppModel(this.app_model);
            const String message_done =
                "初期化が完了しました。\n" +
                "OKボタンを押すとデイジーポッドが終了しますので、\n" +
                "デイジーポッドを再度起動してください。";
            MessageBox.Show(message_done, "初期化完了",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
            DlManNative.exit(0);
        }
    }

    /// <summary>
    /// Performs the same native reset as reset, but with no confirmation, no message and no exit.
    /// The caller decides what happens next.
    /// </summary>
    public unsafe void resetWithoutGui() {
        DlManNative.resetAppModel(this.app_model);
    }

    /// <summary>
    /// Returns false only when the environment check fails. Cancelling the selection dialog still
    /// returns true. On OK, the chosen shelf index and real/trial flag go straight into the
    /// bookshelf view.
    /// </summary>
    public bool runJr() {
        const String message_error = "きどうできません。\nデイジーポッドによるせっていがひつようです。";
        const String title = "デイジーポッド６．２ジュニア";
        bool ok = true;

        if (this.checkJrEnvironment() == false) {
            MessageBox.Show(message_error, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            ok = false;
        }
        else {
            Jr.JrSelectionView jr_selection_view =
                new Jr.JrSelectionView(this);
            if (jr_selection_view.ShowDialog() == DialogResult.OK) {
                int bookshelf_index =
                    jr_selection_view.selectedBookshelfIndex();
                bool real_p = jr_selection_view.selectedRealP();
                Jr.JrBookshelfView jr_bookshelf_view =
                    new Jr.JrBookshelfView(this, bookshelf_index, real_p);
                jr_bookshelf_view.ShowDialog();
            }
        }
        return ok;
    }

    /// <summary>
    /// Accepts only an existing file whose name is exactly data.dp6, compared case-sensitively; the
    /// data folder becomes that file's directory. For example, C:\x\data.dp6 sets the folder to
    /// C:\x, while Data.dp6 or a missing file is silently ignored.
    /// </summary>
    public unsafe void setDbPath(string path) {
        String filename = Path.GetFileName(path);
        if (File.Exists(path) &&
            String.Equals(filename, "data.dp6")) {
            String dir = Path.GetDirectoryName(path);
            DlManNative.setDataFolder(this.app_model, dir);
        }
    }

    /// <summary>
    /// Thin wrapper over the native call. status is a caller-owned native struct that the call
    /// fills in.
    /// </summary>
    public unsafe bool downloadZipAndUnzip(int index, DlManStatus *status) {
        return DlManNative.downloadZipAndUnzip(this.app_model, index, status);
    }

    /// <summary>
    /// Reads num ints starting at index and stops at the first failed removal, returning false;
    /// earlier removals stay done. For example, with {4, 7, 9} where 7 fails, 4 is removed and 9 is
    /// never attempted. A num of 0 or less returns true without reading the pointer.
    /// </summary>
    public unsafe bool removeTitles(int num, int *index) {
        for (int i = 0; i < num; ++i) {
            int bookinstance_index = *(index+i);
            if (DlManNative.removeTitle(this.app_model, bookinstance_index) == false) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// After the modal dialog closes, needRebootP decides what happens. When it is set, a restart
    /// message is shown. force_app_close_p is set before Application.Exit, so code running while
    /// the message loop ends can see it.
    /// </summary>
    public void showSettingView() {
        dlman.PreferenceView view =
            new dlman.PreferenceView(this);
        view.ShowDialog();
        if (view.needRebootP()) {
            const String message =
                "データの保存先を変更しました。\n" +
                "OKボタンを押すとデイジーポッドが終了しますので、\n" +
                "デイジーポッドを再度起動してください。終了します。";
            MessageBox.Show(message, "デイジーポッド６．２",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.force_app_close_p = true;
            Application.Exit();
        }
    }

    public void showCopyrightView() {
        CopyrightView view =
            new dlman.CopyrightView();
        view.ShowDialog();
    }

    /// <summary>
    /// The dialog opens only if the user list loads. Otherwise a database error message is shown
    /// and false is returned. The return value reports whether the user was actually changed.
    /// </summary>
    public bool showChangeUserView() {
        dlman.ChangeUserView view = new dlman.ChangeUserView(this);
        if (view.updateUserList()) {
            view.ShowDialog();
            return view.userChangedP();
        }
        else {
            MessageBox.Show("ユーザ一覧の取得に失敗しました。\n" +
                            "データベースのエラーです。",
                            "デイジーポッド６．２",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Passes the address of the inner model member rather than app_model itself, as the other
    /// per-user native calls do.
    /// </summary>
    public unsafe void changeUser(int local_user_id) {
        DlManNative.changeUser(&this.app_model->model, local_user_id);
    }

    /// <summary>
    /// Does nothing unless a thread has been prepared. A Thread can be started only once, so a
    /// second call for the same prepared thread throws ThreadStateException.
    /// </summary>
    public void startProgressThread() {
        if (this.progress_thread != null) {
            this.progress_thread.Start(this);
        }
    }
    public void clearProgressThread() {
        this.progress_thread = null;
    }

    public void setTestProgressThread() {
        this.progress_thread = new System.Threading.Thread(testProgressThreadBridge);
    }

    /// <summary>
    /// Prepares the demo worker and shows a view sized to 100 steps, matching the worker's steps 0
    /// to 99. progress_view is cleared only after the modal dialog returns.
    /// </summary>
    public void testProgress() {
        this.progress_thread = new System.Threading.Thread(testProgressThreadBridge);
        this.progress_view = new dlman.ProgressView(this, 100);
        this.progress_view.ShowDialog();
        this.progress_view = null;
    }

    /// <summary>
    /// Passes -1 as the index, together with a creation window title, instead of an existing shelf
    /// index.
    /// </summary>
    public void showNewBookshelfView() {
        dlman.StudentBookshelfSettingView bookshelf_view =
            new dlman.StudentBookshelfSettingView(this, -1);
        bookshelf_view.Text = "本だな作成";
        bookshelf_view.ShowDialog();
    }

    /// <summary>
    /// real_p false selects the student setting view, which the comment marks as the trial case;
    /// true selects the full setting view. Both receive the same index.
    /// </summary>
    public void showBookshelfSettingView(int bookshelf_index, bool real_p) {
        if (real_p == false) {
            /* お試し */
            dlman.StudentBookshelfSettingView bookshelf_view =
                new dlman.StudentBookshelfSettingView(this, bookshelf_index);
            bookshelf_view.ShowDialog();
        }
        else {
            dlman.BookshelfSettingView bookshelf_view =
                new dlman.BookshelfSettingView(this, bookshelf_index);
            bookshelf_view.ShowDialog();
        }
    }

    /// <summary>
    /// Closing the main view with the flag set lets its owner see recreateMainViewP and build a
    /// fresh view, which refreshes the bookshelf tabs. main_view must have been assigned before
    /// this is called.
    /// </summary>
    public void updateMainViewBookshelfTabs() {
        this.recreate_main_view_p = true;
        this.main_view.Close();
    }

    /// <summary>
    /// messages and outputs are parallel arrays, so entry i of one maps to entry i of the other;
    /// both must keep the same length and order. The search is linear and needs an exact match. For
    /// example, "算数" at index 1 becomes "さんすう", and any unknown name comes back unchanged.
    /// </summary>
    public string getJrKyoukaName(string kyouka_name) {
        string[] messages = {"国語",
                              "算数",
                              "理科",
                              "社会",
                              "生活",
                              "図工",
                              "家庭科",
                              "道徳",
                              "数学",
                              "理科１分野（旧）",
                              "理科２分野（旧）",
                              "地理",
                              "歴史",
                              "公民",
                              "英語",
                              "保健体育",
                              "国語☆",
                              "音楽",
                              "社会（旧）",
                              "地理（旧）",
                              "歴史（旧）",
                              "サンプル",
                              "書写",
                              "地図",
                              "家庭",
                              "保健",
                              "見本",
                              "社副",
                              "特国",
                              "特社",
                              "特算",
                              "特理",
                              "特道",
                              "特地",
                              "特歴",
                              "特公",
                              "特数",
                              "特英",
                              "特音",
                              "☆国",
                              "☆算",
                              "☆音",
                              "☆数",
                              "特言"};
        string[] outputs = {"こくご",
                                 "さんすう",
                                 "りか",
                                 "しゃかい",
                                 "せいかつ",
                                 "ずこう",
                                 "かていか",
                                 "どうとく",
                                 "すうがく",
                                 "りか１ぶんや（きゅう）",
                                 "りか２ぶんや（きゅう）",
                                 "ちり",
                                 "れきし",
                                 "こうみん",
                                 "えいご",
                                 "ほけんたいいく",
                                 "こくご☆",
                                 "おんがく",
                                 "しゃかい（きゅう）",
                                 "ちり（きゅう）",
                                 "れきし（きゅう）",
                                 "サンプル",
                                 "しょしゃ",
                                 "ちず",
                                 "かてい",
                                 "ほけん",
                                 "みほん",
                                 "しゃかい ふくどくほん",
                                 "とくし こくご",
                                 "とくし しゃかい",
                                 "とくし さんすう",
                                 "とくし りか",
                                 "とくし どうとく",
                                 "とくし ちり",
                                 "とくし れきし",
                                 "とくし こうみん",
                                 "とくし すうがく",
                                 "とくし えいご",
                                 "とくし おんがく",
                                 "☆こくご",
                                 "☆さんすう",
                                 "☆おんがく",
                                 "☆すうがく",
                                 "とくし げんごしどう"};
        for (int i = 0; i < messages.Length; ++i) {
            if (messages[i].Equals(kyouka_name)) {
                return outputs[i];
            }
        }
        return kyouka_name;
    }

    /// <summary>
    /// Uses the same parallel-array lookup with a fixed count of 3 that must match both arrays. For
    /// example, "総ルビ" becomes "ぜんぶ"; anything else is returned as is.
    /// </summary>
    public string getJrRubyName(string ruby_name) {
        const int len = 3;
        string[] messages = {"ルビあり", "総ルビ", "ルビなし"};
        string[] outputs = {"あり", "ぜんぶ", "なし"};
        for (int i = 0; i < len; ++i) {
            if (messages[i].Equals(ruby_name)) {
                return outputs[i];
            }
        }
        return ruby_name;
    }

    ////////////////////////////////////////////////////////////////

    private static void testProgressThreadBridge(Object obj) {
        // Runs on the worker thread, where obj is the DlManApp that startProgressThread passed to
        // Thread.Start. It takes 100 steps of 100 ms each, about ten seconds, before signalling
        // the view to finish.
        DlManApp app = (DlManApp)obj;
        for (int i = 0; i < 100; ++i) {
            app.progress_view.setProgressStep(i);
            Thread.Sleep(100);
        }
        app.progress_view.progressFinished();
    }

    private void testProgressThreadMethod() {
        for (int i = 0; i < 100; ++i) {
            this.progress_view.setProgressStep(i);
            Thread.Sleep(100);
        }
        this.progress_view.progressFinished();
    }

    /// <summary>
    /// Follows the same prepare-then-show pattern, but uses a one-step marquee view. The
    /// credentials and the result travel through progress_data, which must point at a
    /// NetworkLoginWorkerData.
    /// </summary>
    private void networkLogin() {
        this.progress_thread = new System.Threading.Thread(networkLoginThreadBridge);
        this.progress_view = new dlman.ProgressView(this, 1);
        this.progress_view.setMarquee();
        this.progress_view.ShowDialog();
        this.progress_view = null;
    }

    private static void networkLoginThreadBridge(Object obj) {
        DlManApp app = (DlManApp)obj;
        app.networkLoginThread();
    }

    private unsafe void networkLoginThread() {
        NetworkLoginWorkerData *data = (NetworkLoginWorkerData *)this.progress_data;
        // Makes up to three attempts, 100 ms apart. success_p and status keep the values from the
        // last attempt, so after a total failure status describes the third one. progressFinished
        // runs either way, so the modal view is released.
        for (int i = 0; i < 3; i++) {
            data->success_p =
                DlManNative.networkLogin(&this.app_model->model,
                            DlManNative.toNativeString(data->username),
                            DlManNative.toNativeString(data->password),
                            &data->status);
            if (data->success_p) {
                break;
            }
            Thread.Sleep(100);
        }
        this.progress_view.progressFinished();
    }

    private static void getOnlineBookListThreadBridge(Object obj) {
        DlManApp app = (DlManApp)obj;
        app.getOnlineBookListThread();
    }

    private unsafe void getOnlineBookListThread() {
        // Uses the same three-attempt retry as login. removeUnreferencedDownloadedBookInstances
        // then runs whether or not the list fetch succeeded.
        for (int i = 0; i < 3; i++) {
            ((GetOnlineBookListWorkerData *)this.progress_data)->success_p =
                DlManNative.getOnlineBookList(&this.app_model->model,
                            &((GetOnlineBookListWorkerData *)this.progress_data)->status);
            if (((GetOnlineBookListWorkerData *)this.progress_data)->success_p) {
                break;
            }
            Thread.Sleep(100);
        }
        removeUnreferencedDownloadedBookInstances();
        this.progress_view.progressFinished();
    }

    private static void downloadZipAndUnzipThreadBridge(Object obj) {
        // Uses the same cast-and-forward bridge as the other workers.
        DlManApp app = (DlManApp)obj;
        app.downloadZipAndUnzipThread();
    }

    private static void importSbddThreadBridge(Object obj) {
        DlManApp app = (DlManApp)obj;
        app.importSbddThread();
    }

    /// <summary>
    /// Follows the same prepare-then-show pattern. The view is configured for portable data import
    /// before it is shown modally.
    /// </summary>
    private void importSbdd() {
        this.progress_thread = new System.Threading.Thread(importSbddThreadBridge);
        this.progress_view = new dlman.ProgressView(this, 1);
        this.progress_view.setupForPortableDataImport();
        this.progress_view.ShowDialog();
        this.progress_view = null;
    }

    private static void importPortableDataTitleThreadBridge(Object obj) {
        DlManApp app = (DlManApp)obj;
        app.importPortableDataTitleThread();
    }

    private static void exportPortableDataThreadBridge(Object obj) {
        DlManApp app = (DlManApp)obj;
        app.exportPortableDataThread();
    }

    /// <summary>
    /// Returns true at once if the data folder already exists. Otherwise it loops: choosing a new
    /// folder breaks out with no check. Choosing an existing folder applies it first, then loads it
    /// and breaks only if the check passes. A failed check or a cancelled folder browser falls
    /// through to a fresh selection view. Cancel on the first view or any later one returns false.
    /// </summary>
    private unsafe bool runCheckDataFolder() {
        if (DlManNative.dataFolderExistsP(this.app_model) == false) {
            // select new or old
            dlman.SelectInitializationView
                select_initiarization_view =
                new dlman.SelectInitializationView();
            DialogResult r1 =
                select_initiarization_view.ShowDialog();
            if (r1 != DialogResult.Cancel) {
                while (true) {
                    if (select_initiarization_view.newFolderSelectedP()) {
                        /* no check, direct go to new */
                        break;
                    }
                    else {
                        /* dialog to select exist data folder */
                        System.Windows.Forms.FolderBrowserDialog folder_dialog =
                            new System.Windows.Forms.FolderBrowserDialog();
                        folder_dialog.ShowNewFolderButton = false;
                        var result = folder_dialog.ShowDialog();
                        if (result == DialogResult.OK) {
                            String selected_path = folder_dialog.SelectedPath;
                            DlManNative.setDataFolder(this.app_model, selected_path);
                            // The check runs again after setDataFolder, so it tests the folder
                            // just picked. The setting stays applied even when the check fails.
                            if (DlManNative.dataFolderExistsP(this.app_model) == false) {
                                const String message =
                                    "ERROR 010\n" +
                                    "データフォルダ{0}は\n" +
                                    "既存のデータフォルダではありません。\n";
                                String text =
                                    string.Format(message, selected_path);
                                MessageBox.Show(text, "デイジーポッド６．２",
                                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            else {
                                /* exist: look like no problem. */
                                DlManNative.loadDataFolder(this.app_model);
                                break;
                            }
                        }
                    }
                    {
                        // Reached after an invalid folder or a cancelled browser. A new view
                        // instance is shown, so the user can switch to a new folder.
                        select_initiarization_view =
                            new dlman.SelectInitializationView();
                        DialogResult r2 =
                            select_initiarization_view.ShowDialog();
                        if (r2 == DialogResult.Cancel) {
                            return false;
                        }
                    }
                }
            }
            else {
                return false;
            }
        }
        return true;
    }

    private unsafe bool checkJrEnvironment() {
        bool ok = false;
        // All four native readiness checks must pass. && stops at the first failure, so later
        // checks are skipped. The last check takes the inner model, as the other per-user calls
        // do.
        if (DlManNative.initializedP(this.app_model) &&
            DlManNative.settingsReadyP(this.app_model) &&
            DlManNative.dataFolderExistsP(this.app_model) &&
            DlManNative.currentUserReadyP(&this.app_model->model)) {
            ok = true;
        }
        return ok;
    }

    /// <summary>
    /// bookshelf_index is set to -1 before the dialog, so a cancel leaves it at -1. real_p is
    /// written only on OK.
    /// </summary>
    private unsafe bool showJrSelectBookshelfView(int *bookshelf_index, bool *real_p) {
        *bookshelf_index = -1;
        Jr.JrSelectionView view = new Jr.JrSelectionView(this);
        if (view.ShowDialog() == DialogResult.OK) {
            *bookshelf_index = view.selectedBookshelfIndex();
            *real_p = view.selectedRealP();
            return true;
        }
        return false;
    }
    private void showJrBookshelfView(int bookshelf_index, bool real_p) {
        Jr.JrBookshelfView view = new Jr.JrBookshelfView(this, bookshelf_index, real_p);
        view.ShowDialog();
    }

    #region IDisposable Support
    /// <summary>
    /// Only the disposing path releases the native model; a call with false does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (disposing) {
            DlManNative.destroyAppModel();
        }
    }

    /// <summary>
    /// Disposes the managed path and then suppresses finalization, so the release is not attempted
    /// a second time by the finalizer queue.
    /// </summary>
    public void Dispose() {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }
    #endregion
}
