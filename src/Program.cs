/*
 * A fixed-size Windows Forms dialog installs the embedded payload.zip into a fixed host folder,
 * selecting only the server component. Run validates the folder and locks the controls. It then
 * calls InstallEngine.Install on a worker thread and reports progress and the result back on the
 * UI thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using DradaDex;

class BetaSetup : Form
{
    TextBox target = new TextBox();
    Button install = new Button();
    Label status = new Label();
    /// <summary>
    /// While busy is true, the closing handler cancels any attempt to close the form, so an install
    /// cannot be cut off by closing the window.
    /// </summary>
    bool busy;
    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new BetaSetup()); }
    BetaSetup()
    {
        Text = "PelneNo NXScript Setup - November 27, 2026 Beta";
        ClientSize = new Size(720, 400); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        Font = new Font("Segoe UI", 10);
        Controls.Add(new Label { Text = "PelneNo NXScript Setup - BETA", Font = new Font("Segoe UI", 18, FontStyle.Bold), AutoSize = true, Location = new Point(24, 22) });
        Controls.Add(new Label { Text = "Installs Leaderboard and current scoreboard scripts, images and animations into Testing. Live, ProScore results and existing display settings are preserved.", Location = new Point(24, 75), Size = new Size(670, 64) });
        Controls.Add(new Label { Text = "Existing ProScore installation (Testing target):", Location = new Point(24, 145), AutoSize = true });
        target.Text = @"C:\ProScore5"; target.ReadOnly = true; target.SetBounds(24, 175, 660, 28); Controls.Add(target);
        Controls.Add(new Label { Text = "Close score displays before installing. Files being replaced are backed up automatically. This does not install Companion, firmware or a clock service. Beta and Live share customer data.", Location = new Point(24, 225), Size = new Size(670, 70) });
        status.SetBounds(24, 315, 490, 65); status.Text = "Ready. Destination: Server\\AdminRoot\\Testing"; Controls.Add(status);
        install.Text = "Install Beta"; install.SetBounds(550, 320, 140, 40); Controls.Add(install);
        // The async lambda serializes clicks only because Run disables the button before its first
        // await.
        install.Click += async (s, e) => await Run();
        FormClosing += (s, e) => { if (busy) e.Cancel = true; };
    }
    async Task Run()
    {
        string root;
        // A path that GetFullPath cannot normalize is shown as a message, and the install does not
        // start.
        try { root = Path.GetFullPath(target.Text.Trim()); } catch (Exception ex) { MessageBox.Show(ex.Message); return; }
        if (!Directory.Exists(Path.Combine(root, "Server", "AdminRoot"))) { MessageBox.Show("Select an existing ProScore folder containing Server\\AdminRoot."); return; }
        // Controls are disabled before the worker starts, and the finally block re-enables them.
        busy = true; install.Enabled = false; target.Enabled = false;
        try
        {
            string backup = await Task.Run(delegate
            {
                // Because app is false, the app root passed here receives no files. Backups go
                // under the machine-wide application data folder.
                using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                    return InstallEngine.Install(payload, root, Path.Combine(root, "UnusedServerTools"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelneNo", "InstallerBackups"),
                        true, false, delegate (string message) { BeginInvoke((Action)(() => status.Text = message)); });
            });
            // After the await, execution resumes on the UI thread, so status can be set directly.
            // The progress callback, by contrast, runs on the worker thread and uses BeginInvoke.
            status.Text = "Beta installation complete and verified.";
            MessageBox.Show("Installed into " + Path.Combine(root, "Server", "AdminRoot", "Testing") +
                "\n\nRefresh Control Panel and reopen scoreboards. Select Beta (Testing) in Companion; restart Companion after changing environment.\n\nBackup: " + backup,
                "PelneNo Beta", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        catch (Exception ex) { status.Text = "Installation did not complete."; MessageBox.Show(ex.Message, "Setup stopped", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { busy = false; install.Enabled = true; target.Enabled = true; }
    }
}
