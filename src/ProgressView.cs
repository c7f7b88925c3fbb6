/*
 * Modal dialog shown while a worker runs. It has no close box, so only progressFinished closes it,
 * which ends the ShowDialog call of the code that opened it. Showing it calls startProgressThread
 * on the app, and closing it calls clearProgressThread.
 */
using System.Windows.Forms;

namespace dlman;

public class ProgressView : Form {
    private ProgressBar progress_bar = new ProgressBar();

    public ProgressView(DlManApp app, int max) {
        this.progress_bar.Maximum = max;
        DlManApp.layoutView(this, "処理中です。しばらくお待ちください。", this.progress_bar);
        this.ControlBox = false;
        this.Shown += (sender, e) => app.startProgressThread();
        this.FormClosed += (sender, e) => app.clearProgressThread();
        // Worker threads call this view, so each member goes through Invoke, which needs the handle.
        this.CreateHandle();
    }

    public void setProgressStep(int step) {
        this.Invoke((MethodInvoker)(() => this.progress_bar.Value = step));
    }

    public void progressFinished() {
        this.Invoke((MethodInvoker)this.Close);
    }

    public void setMarquee() {
        this.Invoke((MethodInvoker)(() => this.progress_bar.Style = ProgressBarStyle.Marquee));
    }

    public void setupForPortableDataImport() {
        this.Invoke((MethodInvoker)(() => {
            this.Text = "ポータブルデータ取り込み";
            // The panel from layoutView is the first control, and its first control is the message
            // label.
            this.Controls[0].Controls[0].Text = "ポータブルデータを取り込んでいます。";
        }));
    }
}
