/*
 * Starts the program and runs each long job on a worker thread behind a modal progress dialog. A
 * job method puts a worker struct on its own stack, points progress_data at it and calls
 * runProgressView. That call blocks in ShowDialog while the worker, started when the dialog shows,
 * fills in success_p and status and then closes the dialog. Only then does the method free its
 * unmanaged strings and read the result through reportStatus, so progress_data is valid only
 * during that call and jobs must run one at a time.
 */
using dlman;
using System;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

public partial class DlManApp {
    [STAThread]
    public static int Main(string[] args) {
        using (DlManApp app = new DlManApp()) {
            // With no argument this is an empty string, which goes to setDbPath like any other
            // path.
            string arg = args.Length > 0 ? args[0] : "";
            if (arg == "/jr") {
                // Exit code 0 when junior mode ran, 1 when it failed.
                return app.runJr() ? 0 : 1;
            }
            if (arg == "/reset") {
                app.resetWithoutGui();
                return 0;
            }
            app.setDbPath(arg);
            app.run();
        }
        return 0;
    }

    public unsafe void run() {
        if (this.runCheckDataFolder() == false) {
            return;
        }
        DlManNative.loadDataFolder(this.app_model);
        // Keeps asking until the current user id names an existing user row; a false from
        // showChangeUserView ends run.
        while (DlManNative.currentUserReadyP(&this.app_model->model) == false) {
            if (this.showChangeUserView() == false) {
                return;
            }
        }
        this.connect();
        // The main view is built anew and run again as long as recreate_main_view_p is set, unless
        // a forced close was asked for.
        do {
            this.recreate_main_view_p = false;
            this.main_view = new dlman.MainView(this);
            Application.Run(this.main_view);
        } while (this.recreate_main_view_p && this.force_app_close_p == false);
    }

    public unsafe void connect() {
        DataRow user = DlManNative.currentUser();
        NetworkLoginWorkerData login_data = new NetworkLoginWorkerData();
        // The user's name and password go to the worker as unmanaged UTF-16 strings, which are
        // freed once the login dialog has closed.
        login_data.username = Marshal.StringToHGlobalUni((string)user["name"]);
        login_data.password = Marshal.StringToHGlobalUni((string)user["password"]);
        this.progress_data = (ProgressWorkerData *)&login_data;
        this.networkLogin();
        Marshal.FreeHGlobal(login_data.username);
        Marshal.FreeHGlobal(login_data.password);
        // The book list is fetched only after a successful login; a failed login shows its error
        // and stops here.
        if (this.reportStatus()) {
            GetOnlineBookListWorkerData list_data = new GetOnlineBookListWorkerData();
            this.progress_data = (ProgressWorkerData *)&list_data;
            this.runProgressView(getOnlineBookListThreadBridge);
            this.reportStatus();
        }
    }

    public unsafe bool downloadTitle(int index) {
        DownloadWorkerData data = new DownloadWorkerData();
        data.index = index;
        this.progress_data = (ProgressWorkerData *)&data;
        this.runProgressView(downloadZipAndUnzipThreadBridge);
        return this.reportStatus();
    }

    public bool exportPortableData(string path) {
        return this.runPortableDataJob(path, () => this.runProgressView(exportPortableDataThreadBridge));
    }

    public bool importPortableData(string path) {
        return this.runPortableDataJob(path, this.importSbdd);
    }

    public bool importPortableDataTitle(string path) {
        return this.runPortableDataJob(path, () => this.runProgressView(importPortableDataTitleThreadBridge));
    }

    /// <summary>
    /// The path is an unmanaged string freed right after run_view returns, so run_view has to block
    /// until the worker is done with it.
    /// </summary>
    private unsafe bool runPortableDataJob(string path, Action run_view) {
        PortableDataWorkerData data = new PortableDataWorkerData();
        data.path = Marshal.StringToHGlobalUni(path);
        this.progress_data = (ProgressWorkerData *)&data;
        run_view();
        Marshal.FreeHGlobal(data.path);
        return this.reportStatus();
    }

    private void runProgressView(ParameterizedThreadStart bridge) {
        this.progress_thread = new System.Threading.Thread(bridge);
        // The thread is only created here; the view starts it when shown, and ShowDialog returns
        // once the worker closes the view.
        this.progress_view = new dlman.ProgressView(this, 1);
        this.progress_view.setMarquee();
        this.progress_view.ShowDialog();
        this.progress_view = null;
    }

    private unsafe bool reportStatus() {
        if (this.progress_data->success_p == false) {
            // The code is padded to three digits, so status 20 shows as ERROR 020.
            MessageBox.Show(string.Format("ERROR {0:D3}", this.progress_data->status.code),
                            "デイジーポッド６．２", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return this.progress_data->success_p;
    }

    private unsafe void downloadZipAndUnzipThread() {
        DownloadWorkerData *data = (DownloadWorkerData *)this.progress_data;
        data->success_p = this.downloadZipAndUnzip(data->index, &data->status);
        this.progress_view.progressFinished();
    }

    private unsafe delegate bool PortableDataJob(DlManAppModel *model, string path, DlManStatus *status);

    private unsafe void portableDataThread(PortableDataJob job) {
        PortableDataWorkerData *data = (PortableDataWorkerData *)this.progress_data;
        data->success_p = job(this.app_model, DlManNative.toNativeString(data->path), &data->status);
        this.progress_view.progressFinished();
    }

    private unsafe void importSbddThread() {
        this.portableDataThread(DlManNative.importSbdd);
    }

    private unsafe void importPortableDataTitleThread() {
        this.portableDataThread(DlManNative.importPortableDataTitle);
    }

    private unsafe void exportPortableDataThread() {
        this.portableDataThread(DlManNative.exportPortableData);
    }

    // Only after a successful fetch: removes each downloaded title that the list no longer has.
    private unsafe void removeUnreferencedDownloadedBookInstances() {
        if (this.progress_data->success_p == false) {
            return;
        }
        // Walks the book rows from the end, so removing row i leaves the indexes of the rows still
        // to visit unchanged.
        for (int i = DlManNative.rows("book").Count() - 1; i >= 0; --i) {
            string id = (string)DlManNative.rows("book").ElementAt(i)["id"];
            if (DlManNative.online_books.Any(b => b[0] == id) == false) {
                DlManNative.removeTitle(this.app_model, i);
            }
        }
    }

    // Each view stacks its controls top-down in one panel; a string stands for a label.
    public static void layoutView(Form view, params object[] items) {
        FlowLayoutPanel panel = new FlowLayoutPanel();
        panel.FlowDirection = FlowDirection.TopDown;
        panel.AutoSize = true;
        foreach (object item in items) {
            Label label = new Label();
            // A control also gets a label, with null text, but only the control is added; any
            // other non-string object ends up as an empty label.
            label.Text = item as string;
            label.AutoSize = true;
            panel.Controls.Add(item as Control ?? label);
        }
        view.Controls.Add(panel);
        view.AutoSize = true;
        view.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // This is set last, so a view that wants another title sets Text after calling layoutView.
        view.Text = "デイジーポッド６．２";
    }

    public static Button dialogButton(Form view, string text, DialogResult result, EventHandler click = null) {
        Button button = new Button();
        // A null handler adds nothing, so the click then only sets the dialog result.
        button.Click += click;
        button.Text = text;
        button.DialogResult = result;
        button.AutoSize = true;
        // Only an OK button becomes the accept button; when a view has several, the last one made
        // wins.
        if (result == DialogResult.OK) {
            view.AcceptButton = button;
        }
        return button;
    }
}
