/*
 * Keeps all program data in static state shared by every view: the data folder, the login session,
 * the online title list, and one DataSet with the user, bookshelf, book and app tables. Each
 * method that changes the tables rewrites data.dp6 in the data folder. The data folder's path is
 * kept in a settings file under the application-data folder. Server calls go through fetch and
 * report failures as status codes. File jobs go through attempt, which turns any exception into a
 * given code. Downloads and imports end in addTitle or addBook, which add the book row and put its
 * id on the current user's real bookshelf.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace dlman;

// code 0 is success; else the number shown as "ERROR 0nn": 20 the server can't be reached,
// 21 it refused, 30 a title file is no zip, 40 portable data can't be written or read
public struct DlManStatus { public int code; }
public struct DlManModel { public int current_user_id; }
public struct DlManAppModel { public DlManModel model; public bool initialized_p; }

// Every worker struct begins like ProgressWorkerData, so that progress_data can point at any.
public struct ProgressWorkerData { public bool success_p; public DlManStatus status; }
public struct GetOnlineBookListWorkerData { public bool success_p; public DlManStatus status; }
public struct NetworkLoginWorkerData {
    public bool success_p; public DlManStatus status; public IntPtr username, password;
}
public struct DownloadWorkerData { public bool success_p; public DlManStatus status; public int index; }
public struct PortableDataWorkerData { public bool success_p; public DlManStatus status; public IntPtr path; }

public static unsafe class DlManNative {
    /// <summary>
    /// Set by createAppModel; currentUser, bookshelves and the bookshelf helpers read the current
    /// user id through it.
    /// </summary>
    private static DlManAppModel *app_model;
    public static string data_folder;
    /// <summary>
    /// Response body of the last login, sent with each later request; null after a failed login.
    /// </summary>
    private static string session;
    private static DataSet db;
    // one title a row: id, name, kyouka, ruby
    public static List<string[]> online_books;

    private static string settingsPath() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "dlman", "settings");
    }

    private static string dbPath() {
        return Path.Combine(data_folder, "data.dp6");
    }

    public static string bookFolder(string id) {
        return Path.Combine(data_folder, "books", id);
    }

    public static DlManAppModel *createAppModel() {
        // Allocated on the unmanaged heap and zeroed, so current_user_id starts at 0 and
        // initialized_p stays false until the end of this method.
        app_model = (DlManAppModel *)Marshal.AllocHGlobal(sizeof(DlManAppModel));
        *app_model = new DlManAppModel();
        // With no settings file the folder stays null, and loadDataFolder then picks a default.
        data_folder = File.Exists(settingsPath()) ? File.ReadAllText(settingsPath()) : null;
        db = null;
        online_books = new List<string[]>();
        if (dataFolderExistsP(app_model)) {
            loadDataFolder(app_model);
        }
        app_model->initialized_p = true;
        return app_model;
    }

    public static void destroyAppModel() {
        Marshal.FreeHGlobal((IntPtr)app_model);
        app_model = null;
    }

    public static void exit(int code) {
        // Mono finalizes the forms at exit, which fails for open ones: dispose them first.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) {
            form.Dispose();
        }
        Environment.Exit(code);
    }

    public static bool initializedP(DlManAppModel *model) {
        return model->initialized_p;
    }

    public static bool settingsReadyP(DlManAppModel *model) {
        return File.Exists(settingsPath());
    }

    public static void setDataFolder(DlManAppModel *model, string path) {
        data_folder = path;
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath()));
        File.WriteAllText(settingsPath(), path);
    }

    public static bool dataFolderExistsP(DlManAppModel *model) {
        return data_folder != null && File.Exists(dbPath());
    }

    public static void loadDataFolder(DlManAppModel *model) {
        // With no folder chosen, Documents/DaisyData is used and written to the settings file.
        if (data_folder == null) {
            setDataFolder(model, Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DaisyData"));
        }
        db = new DataSet("dlman");
        if (File.Exists(dbPath())) {
            db.ReadXml(dbPath());
        }
        else {
            Directory.CreateDirectory(data_folder);
            // A new folder gets empty tables. A column name ending in _p is bool, one ending in id
            // is int except in book, whose ids are strings, and all others are strings; so
            // bookshelf gets user_id int, name string, real_p bool and titles string.
            foreach (string names in new[] {"user id name password", "bookshelf user_id name real_p titles",
                                            "book id name kyouka ruby", "app current_user_id"}) {
                DataTable table = db.Tables.Add(names.Split(' ')[0]);
                foreach (string name in names.Split(' ').Skip(1)) {
                    table.Columns.Add(name, name.EndsWith("_p") ? typeof(bool) :
                                      name.EndsWith("id") && table.TableName != "book" ? typeof(int) : typeof(string));
                }
            }
            // The single app row starts with user id 0, which no user has because addUser numbers
            // from 1, so no user is ready yet.
            db.Tables["app"].Rows.Add(0);
            save();
        }
        model->model.current_user_id = (int)db.Tables["app"].Rows[0]["current_user_id"];
    }

    private static void save() {
        // The schema is written too, so a later ReadXml gets the same column types back.
        db.WriteXml(dbPath(), XmlWriteMode.WriteSchema);
    }

    public static void resetAppModel(DlManAppModel *model) {
        if (data_folder == null) {
            return;
        }
        // Only the table file and the books folder are deleted; the settings file still points at
        // the data folder.
        File.Delete(dbPath());
        if (Directory.Exists(bookFolder(""))) {
            Directory.Delete(bookFolder(""), true);
        }
    }

    public static string toNativeString(IntPtr str) {
        return Marshal.PtrToStringUni(str);
    }

    public static IEnumerable<DataRow> rows(string table) {
        return db.Tables[table].Rows.Cast<DataRow>();
    }

    public static void addUser(string name, string password) {
        // The new id is one past the largest, e.g. ids 1 and 2 give 3; an empty table gives 1.
        db.Tables["user"].Rows.Add(rows("user").Select(r => (int)r["id"]).DefaultIfEmpty(0).Max() + 1,
                                   name, password);
        save();
    }

    public static DataRow currentUser() {
        return rows("user").FirstOrDefault(r => (int)r["id"] == app_model->model.current_user_id);
    }

    public static void changeUser(DlManModel *model, int id) {
        model->current_user_id = id;
        db.Tables["app"].Rows[0]["current_user_id"] = id;
        // Emptied so that titles fetched for the previous user are not shown until the next fetch.
        online_books.Clear();
        save();
    }

    public static bool currentUserReadyP(DlManModel *model) {
        return currentUser() != null;
    }

    // the current user's bookshelves, the real one first; a bookshelf's index is its place here
    public static List<DataRow> bookshelves() {
        // OrderBy on !real_p puts the real bookshelf first and, being stable, keeps the others in
        // table order; creating a real bookshelf later shifts every other index by one.
        return rows("bookshelf").Where(r => (int)r["user_id"] == app_model->model.current_user_id)
            .OrderBy(r => !(bool)r["real_p"]).ToList();
    }

    public static void setBookshelf(int index, string name, string titles) {
        // A negative index adds a new student bookshelf for the current user.
        DataRow bookshelf = index < 0 ?
            db.Tables["bookshelf"].Rows.Add(app_model->model.current_user_id, "", false) :
            bookshelves()[index];
        bookshelf["name"] = name;
        bookshelf["titles"] = titles;
        save();
    }

    private static DataRow realBookshelf() {
        return bookshelves().FirstOrDefault(r => (bool)r["real_p"]) ??
            db.Tables["bookshelf"].Rows.Add(app_model->model.current_user_id, "教科書", true, "");
    }

    // id, name, kyouka and ruby of a title known from the online list or the downloaded ones
    public static string[] titleInfo(string id) {
        // Falls back to the id as the name with blank kyouka and ruby, so a title on a bookshelf
        // that is neither online nor downloaded still shows.
        return online_books.FirstOrDefault(b => b[0] == id) ??
            rows("book").Where(r => (string)r["id"] == id)
            .Select(r => r.ItemArray.Cast<string>().ToArray()).FirstOrDefault() ??
            new[] {id, id, "", ""};
    }

    public static int downloadedIndex(string id) {
        return rows("book").ToList().FindIndex(r => (string)r["id"] == id);
    }

    private static byte[] fetch(string path, DlManStatus *status) {
        try {
            using (WebClient client = new WebClient()) {
                // The server address comes from the server_url app setting.
                return client.DownloadData(ConfigurationManager.AppSettings["server_url"] + path);
            }
        }
        catch (WebException e) {
            // Only WebException is caught. No response means the server can't be reached (20); a
            // response means an error status (21). Any other exception goes to the caller.
            status->code = e.Response == null ? 20 : 21;
            return null;
        }
    }

    public static bool networkLogin(DlManModel *model, string id, string password, DlManStatus *status) {
        byte[] key = fetch("login?id=" + Uri.EscapeDataString(id) +
                           "&password=" + Uri.EscapeDataString(password), status);
        session = key == null ? null : Encoding.UTF8.GetString(key);
        return key != null;
    }

    public static bool getOnlineBookList(DlManModel *model, DlManStatus *status) {
        byte[] list = fetch("books?session=" + session, status);
        if (list == null) {
            return false;
        }
        // Each non-empty line is one tab-separated title.
        online_books = Encoding.UTF8.GetString(list).Split('\n').Where(l => l != "")
            .Select(l => l.Split('\t')).ToList();
        // The real bookshelf's titles are replaced by the online ids in list order, e.g.
        // B001,B002.
        realBookshelf()["titles"] = string.Join(",", online_books.Select(b => b[0]));
        save();
        return true;
    }

    // Extracts a title zip into books/<id>/, adds its row and puts it on the real bookshelf.
    private static bool addTitle(string[] title, Func<Stream> zip, DlManStatus *status) {
        return attempt(30, status, () => {
            // The zip is opened inside attempt, so a file that can't be opened or is no zip also
            // ends in code 30, and no row is added.
            using (ZipArchive archive = new ZipArchive(zip())) {
                archive.ExtractToDirectory(bookFolder(title[0]));
            }
            addBook(title);
        });
    }

    private static void addBook(object[] title) {
        db.Tables["book"].Rows.Add(title);
        DataRow real = realBookshelf();
        // Empty entries are dropped and duplicates are kept once, e.g. B001,B002 plus T9 gives
        // B001,B002,T9, and an empty list plus B001 gives B001.
        real["titles"] = string.Join(",", ((string)real["titles"]).Split(',')
                                     .Where(t => t != "").Append((string)title[0]).Distinct());
        save();
    }

    public static bool downloadZipAndUnzip(DlManAppModel *model, int index, DlManStatus *status) {
        string[] title = online_books[index];
        byte[] zip = fetch("books/" + title[0] + ".zip?session=" + session, status);
        return zip != null && addTitle(title, () => new MemoryStream(zip), status);
    }

    public static bool removeTitle(DlManAppModel *model, int index) {
        // Only the row and the folder are removed; bookshelf titles keep the id.
        string folder = bookFolder((string)db.Tables["book"].Rows[index]["id"]);
        if (Directory.Exists(folder)) {
            Directory.Delete(folder, true);
        }
        db.Tables["book"].Rows.RemoveAt(index);
        save();
        return true;
    }

    public static bool importPortableDataTitle(DlManAppModel *model, string path, DlManStatus *status) {
        // A file named T9.zip gives the id and name T9.
        string id = Path.GetFileNameWithoutExtension(path);
        return addTitle(new[] {id, id, "", ""}, () => File.OpenRead(path), status);
    }

    public static bool exportPortableData(DlManAppModel *model, string path, DlManStatus *status) {
        return attempt(40, status, () => {
            // The exported data.dp6 holds only the book table, next to a books folder with a copy
            // of each title's folder.
            DataSet portable = new DataSet("dlman");
            portable.Tables.Add(db.Tables["book"].Copy());
            foreach (DataRow book in rows("book")) {
                FileSystem.CopyDirectory(
                    bookFolder((string)book["id"]), Path.Combine(path, "books", (string)book["id"]), true);
            }
            portable.WriteXml(Path.Combine(path, "data.dp6"), XmlWriteMode.WriteSchema);
        });
    }

    public static bool importSbdd(DlManAppModel *model, string path, DlManStatus *status) {
        return attempt(40, status, () => {
            DataSet portable = new DataSet();
            portable.ReadXml(Path.Combine(path, "data.dp6"));
            foreach (DataRow book in portable.Tables["book"].Rows) {
                string id = (string)book["id"];
                // Titles already downloaded are skipped, so importing the same data twice adds
                // nothing.
                if (downloadedIndex(id) < 0) {
                    FileSystem.CopyDirectory(
                        Path.Combine(path, "books", id), bookFolder(id), true);
                    addBook(book.ItemArray);
                }
            }
        });
    }

    private static bool attempt(int code, DlManStatus *status, Action job) {
        try {
            job();
            return true;
        }
        catch (Exception) {
            status->code = code;
            return false;
        }
    }
}
