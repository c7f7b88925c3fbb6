using System.Windows.Forms;

namespace dlman;

public class CopyrightView : Form {
    /// <summary>
    /// A single OK button, also the accept button, closes the dialog.
    /// </summary>
    public CopyrightView() {
        DlManApp.layoutView(this, "デイジーポッド６．２", "バージョン 6.2", "Copyright (C) dlman developers",
                            DlManApp.dialogButton(this, "OK", DialogResult.OK));
    }
}
