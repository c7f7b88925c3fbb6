using System.Reflection;
using System.Windows.Forms;

namespace dlman;

public class CopyrightView : Form {
    public CopyrightView() {
        DlManApp.layoutView(this, "デイジーポッド６．２", "バージョン " + Assembly.GetExecutingAssembly().GetName().Version,
                            "Copyright (C) dlman developers", DlManApp.dialogButton(this, "OK", DialogResult.OK));
    }
}
