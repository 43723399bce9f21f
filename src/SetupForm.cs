/*
 * A fixed-size window that runs the launcher install and ends in either an Open launcher button or
 * a failure message with a support report. The working flag and the stop token source are shared
 * by the Install click handler, the closing handler and ShowFailure. Working blocks overlapping
 * runs, and stop lets a close request cancel a run. Progress<T> posts updates to the UI thread
 * that created it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal sealed class SetupForm : Form
{
    private string reportText;
    private string reportPath;
    private CancellationTokenSource stop;
    private bool working;
    private readonly Label detail = new Label(), reportStatus = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button install = new Button();
    private readonly LinkLabel report = new LinkLabel(), copyReport = new LinkLabel();

    internal SetupForm()
    {
        Text = "Platinum Together Setup";
        ClientSize = new Size(520, 300); StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        BackColor = Color.FromArgb(19, 37, 48); ForeColor = Color.White; Font = new Font("Segoe UI", 10F);
        Label title = new Label { Text = "PLATINUM TOGETHER", Font = new Font("Segoe UI", 19F, FontStyle.Bold), AutoSize = true, Location = new Point(28, 26) };
        detail.Text = "Install the launcher for your Windows account.\nYou'll choose your Platinum ROM before installing the game.\n\nSetup downloads the latest launcher from Platinum Together."; detail.SetBounds(30, 80, 460, 100);
        progress.SetBounds(30, 185, 290, 12);
        install.Text = "Install launcher"; install.SetBounds(340, 180, 150, 40);
        report.Text = "Open setup report"; report.SetBounds(30, 230, 210, 24); report.LinkColor = Color.LightBlue; report.Visible = false;
        copyReport.Text = "Copy report"; copyReport.SetBounds(280, 230, 210, 24); copyReport.LinkColor = Color.LightBlue; copyReport.Visible = false;
        reportStatus.SetBounds(30, 262, 460, 32); reportStatus.Font = new Font("Segoe UI", 9F);
        reportStatus.AccessibleRole = AccessibleRole.StaticText;
        install.TabIndex = 0; report.TabIndex = 1; copyReport.TabIndex = 2; AcceptButton = install;
        // Clipboard.SetText throws on empty text or a busy clipboard; the fallback then points to
        // the saved file when one exists, or to a screenshot otherwise.
        copyReport.LinkClicked += delegate { try { Clipboard.SetText(reportText); reportStatus.Text = "Report copied. Paste it into your support request."; } catch { reportStatus.Text = reportPath != null ? "Couldn't copy. Open the report and attach it instead." : "Couldn't copy. Take a screenshot of this window for support."; } };
        report.LinkClicked += delegate { try { if (reportPath != null) Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true }); } catch { detail.Text = "The report could not open. Find it in %LOCALAPPDATA%\\PlatinumTogether\\setup-reports."; } };
        Controls.AddRange(new Control[] { title, detail, progress, install, report, copyReport, reportStatus });
        install.Click += async delegate
        {
            // Blocks re-entry during a run. After success, working stays true, so this handler
            // does nothing and only the Open launcher handler added below acts.
            if (working) return;
            working = true; install.Enabled = false;
            report.Visible = false; copyReport.Visible = false; reportStatus.Text = "";
            progress.Value = 0; detail.Text = "Installing the launcher…";
            // Each run needs a fresh, uncancelled token, so the previous source is disposed and
            // replaced.
            if (stop != null) stop.Dispose();
            stop = new CancellationTokenSource();
            // A cancellation caused by this form's own token resets the form for another try. Any
            // other OperationCanceledException, such as an HttpClient timeout, goes to ShowFailure
            // like other errors.
            try
            {
                // Item1 is written straight to the progress bar, so it must stay within the bar's
                // default 0 to 100 range or the setter throws.
                string path = await Setup.InstallAsync(new Progress<Tuple<int, string>>(delegate(Tuple<int, string> value) { progress.Value = value.Item1; detail.Text = value.Item2; }), stop.Token);
                detail.Text = "The launcher is updated. Choose Open launcher below.\nYour desktop and Start menu shortcuts now open this version.";
                install.Text = "Open launcher"; install.Enabled = true;
                // Captures the installed path from InstallAsync; the click starts it through the
                // shell and closes the form.
                install.Click += delegate { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); Close(); };
            }
            catch (OperationCanceledException ex) { if (stop.IsCancellationRequested) { detail.Text = "Installation stopped. You can try again."; working = false; install.Enabled = true; } else ShowFailure(ex); }
            catch (Exception ex) { ShowFailure(ex); }
        };
        // While a run is active, closing only requests cancellation and keeps the window open.
        // Once ShowFailure, the cancel branch or success re-enables the button, the next close
        // goes through.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (working && !install.Enabled) { if (stop != null) stop.Cancel(); e.Cancel = true; detail.Text = "Stopping safely. Close setup again when it finishes."; } };
    }

    internal void ShowFailure(Exception error, string reportFolder = null)
    {
        // Capture the diagnostic report and its on-disk location before
        // showing the failure, so support still has the files.
        reportText = SetupFailure.Report(error, progress.Value);
        // Without a folder argument, the report goes to setup-reports under local application
        // data, the place the open-report fallback text names.
        reportPath = SetupFailure.Save(error, progress.Value, reportFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlatinumTogether", "setup-reports"));
        detail.Text = SetupFailure.Message(error);
        // With no saved file there is nothing to open, so the wording switches to copying,
        // matching the Copy report link that is always shown.
        if (reportPath == null) detail.Text = detail.Text.Replace("Open the setup report", "Copy the setup report").Replace("open the setup report", "copy the setup report");
        report.Visible = reportPath != null;
        copyReport.Visible = true;
        reportStatus.Text = reportPath != null ? "Send this report with your support request." : "Report couldn't be saved. Copy it for support.";
        working = false; install.Text = "Try again"; install.Enabled = true;
    }
}
