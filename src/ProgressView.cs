using System.Windows.Forms;

namespace dlman;

// Shows a worker's progress; the worker thread starts when the view is shown.
public class ProgressView : Form {
    private ProgressBar progress_bar = new ProgressBar();
    private Label label;

    public ProgressView(DlManApp app, int max) {
        this.progress_bar.Maximum = max;
        DlManApp.layoutView(this, "処理中です。しばらくお待ちください。", this.progress_bar);
        this.label = (Label)this.Controls[0].Controls[0];
        this.ControlBox = false;
        this.Shown += (sender, e) => app.startProgressThread();
        this.FormClosed += (sender, e) => app.clearProgressThread();
    }

    // Worker threads call these, so each runs on the view's thread.
    private void onViewThread(MethodInvoker action) {
        if (this.InvokeRequired) {
            this.Invoke(action);
        }
        else {
            action();
        }
    }

    public void setProgressStep(int step) {
        this.onViewThread(() => this.progress_bar.Value = step);
    }

    public void progressFinished() {
        this.onViewThread(this.Close);
    }

    public void setMarquee() {
        this.onViewThread(() => this.progress_bar.Style = ProgressBarStyle.Marquee);
    }

    public void setupForPortableDataImport() {
        this.onViewThread(() => {
            this.Text = "ポータブルデータ取り込み";
            this.label.Text = "ポータブルデータを取り込んでいます。";
        });
    }
}
