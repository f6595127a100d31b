/*
 * Shows a small window that checks a remote server for a newer game list INI and a newer icons
 * DLL, downloads whichever is newer, and then starts the client executable. The constructor reads
 * the folder paths from the registry. The Shown event then starts a BackgroundWorker, whose DoWork
 * compares the [Modified] timestamps of the remote and local INI, downloads each needed file to a
 * temp path, moves it into place and reports progress to the UI thread. DoWork passes its outcome
 * to RunWorkerCompleted through e.Result, as a string or an exception. That handler decides
 * whether to launch the client, show an error, and close. A per-run log file is written throughout
 * and closed at the end.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace xfire_updater
{
    /// <summary>
    /// Keeps the state shared by the worker thread, the WebClient callbacks and the UI handlers in
    /// instance fields instead of passing it between them.
    /// </summary>
    public class UpdaterForm : Form
    {
        private Label lblStatus;
        private ProgressBar progressBar;
        private BackgroundWorker bgWorker;

        /// <summary>
        /// Read once at construction from application-scoped settings; each URL is used both for
        /// HEAD probes and for the download itself.
        /// </summary>
        private readonly string remoteIniUrl = Properties.Settings.Default.RemoteIniUrl;
        private readonly string remoteIconsUrl = Properties.Settings.Default.RemoteIconsUrl;

        /// <summary>
        /// Assigned only in the constructor from registry lookups; the INI lives under the common
        /// data folder, while the DLL and the executable live under the install folder.
        /// </summary>
        private readonly string localIniPath;
        private readonly string xfireExePath;
        private readonly string xfireDir;
        /// <summary>
        /// Null when the log could not be opened or after RunWorkerCompleted has closed it; Log
        /// checks for null, so logging then does nothing.
        /// </summary>
        private StreamWriter logWriter;

        /// <summary>
        /// Byte length of the file being downloaded, set before each transfer and used only for the
        /// size shown in the log line.
        /// </summary>
        private long fileSize = 0;
        /// <summary>
        /// Tells Wc_DownloadProgressChanged which file name to put in the status text; it is set
        /// just before each transfer starts.
        /// </summary>
        private bool downloadingIcons = false;

        /// <summary>
        /// Set by either completion handler once its file has been moved into place; DoWork reads
        /// it after both transfers to choose between reporting an update and a failure message.
        /// </summary>
        private bool anyDownloadSuccessful = false;

        private IContainer components = null;

        public UpdaterForm()
        {
            // Both lookups fall back to fixed default folders when the registry holds no value, so
            // the path fields are never null.
            string commonDataPath = GetCommonDataPath();
            string installPath = GetInstallPath();
            localIniPath = Path.Combine(commonDataPath, "xfire_games.ini");
            xfireExePath = Path.Combine(installPath, "Xfire.exe");
            xfireDir = installPath;

            InitializeComponents();
            // The worker is started from Shown rather than here, so the window is already visible
            // when the checks begin.
            Shown += UpdaterForm_Shown;

            // Nothing is logged before this call, and a failure inside it only leaves logging
            // switched off.
            InitializeLog();
        }

        private void InitializeLog()
        {
            // Any failure while creating the folder or opening the file is swallowed, and
            // logWriter then stays null.
            try
            {
                string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string logDirPath = Path.Combine(appDataDir, "zenvetia_updater");
                if (!Directory.Exists(logDirPath))
                    Directory.CreateDirectory(logDirPath);
                // The file name carries the time only down to the minute, and the writer opens in
                // append mode, so two runs started within the same minute write into one file.
                string timestamp = DateTime.Now.ToString("yyyy_MM_dd_HH_mm");
                string logFilePath = Path.Combine(logDirPath, $"zenvetia_updater_{timestamp}.log");
                logWriter = new StreamWriter(logFilePath, true);
                // AutoFlush pushes each line to disk as it is written, so the log is complete even
                // if the writer is never closed.
                logWriter.AutoFlush = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Prefixes each message with the local time in "yyyy-MM-dd HH:mm:ss" form and swallows any
        /// write error, so logging can never interrupt an update.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string fullMessage = $"[{time}] {message}";
                if (logWriter != null)
                    logWriter.WriteLine(fullMessage);
            }
            catch
            {
            }
        }

        private void InitializeComponents()
        {
            this.Text = "Zenvetia Updater";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            // With ControlBox off the title bar shows no buttons, and the window is closed by the
            // Close calls in RunWorkerCompleted.
            this.ControlBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(400, 100);

            lblStatus = new Label();
            lblStatus.Text = "Checking for updates...";
            lblStatus.AutoSize = false;
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblStatus.Dock = DockStyle.Top;
            lblStatus.Height = 40;
            lblStatus.Font = new Font("Segoe UI", 10F);

            progressBar = new ProgressBar();
            progressBar.Style = ProgressBarStyle.Blocks; // Use Blocks for standard progress bar
            progressBar.Dock = DockStyle.Top;
            progressBar.Height = 20;
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;

            progressBar.Paint += ProgressBar_Paint;

            // Top-docked controls are laid out in reverse order of adding, so the label added last
            // sits at the very top with the 20-pixel bar under it.
            this.Controls.Add(progressBar);
            this.Controls.Add(lblStatus);

            bgWorker = new BackgroundWorker();
            bgWorker.DoWork += BgWorker_DoWork;
            bgWorker.RunWorkerCompleted += BgWorker_RunWorkerCompleted;
            // ReportProgress throws InvalidOperationException unless WorkerReportsProgress is
            // true, and DoWork relies on ReportProgress for every UI change.
            bgWorker.WorkerReportsProgress = true;
            bgWorker.ProgressChanged += BgWorker_ProgressChanged;
        }

        /// <summary>
        /// Draws the bar's current value as centred bold text. For example, a bar 400 wide with
        /// text measuring 30 wide gets x = (400 - 30) / 2 = 185.
        /// </summary>
        private void ProgressBar_Paint(object sender, PaintEventArgs e)
        {
            ProgressBar pb = sender as ProgressBar;
            if (pb == null) return;

            string text = pb.Value.ToString() + "%";

            // A new font is created on every paint, so it is disposed at the end of each call.
            using (Font font = new Font("Segoe UI", 9, FontStyle.Bold))
            {
                SizeF textSize = e.Graphics.MeasureString(text, font);
                float x = (pb.Width - textSize.Width) / 2;
                float y = (pb.Height - textSize.Height) / 2;

                e.Graphics.DrawString(text, font, Brushes.Black, x, y);
            }
        }

        private void UpdaterForm_Shown(object sender, EventArgs e)
        {
            // Marquee shows activity while nothing is known yet; the first ReportProgress call
            // from the worker switches the bar to block style.
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 30;
            progressBar.Value = 0;
            lblStatus.Text = "Checking for updates...";
            Log("Starting update check...");
            // RunWorkerAsync is called on the UI thread, so ProgressChanged and RunWorkerCompleted
            // run back on that thread and may touch the controls.
            bgWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a pool thread and never touches controls directly. Its outcome goes out through
        /// e.Result as "update", "no_update", a failure message string, or the caught exception.
        /// </summary>
        private void BgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // A missing executable ends the run before any process is killed or any file is
                // downloaded; the exception is caught by the FileNotFoundException handler below.
                if (!File.Exists(xfireExePath))
                    throw new FileNotFoundException("Xfire.exe not found.");

                Log("Killing running Xfire processes...");
                // Running processes are stopped before any file is replaced; each kill waits up to
                // 5 seconds for the process to exit.
                KillXfireProcesses();

                // Both target folders are created up front, so the later File.Move calls always
                // have a destination folder.
                string localIniDir = Path.GetDirectoryName(localIniPath);
                if (!Directory.Exists(localIniDir))
                {
                    Directory.CreateDirectory(localIniDir);
                }

                if (!Directory.Exists(xfireDir))
                {
                    Directory.CreateDirectory(xfireDir);
                }

                // These first values stand only when there is no local INI; otherwise the
                // timestamp comparison below replaces both of them.
                bool needUpdateIcons = RemoteFileExists(remoteIconsUrl);
                bool needUpdateIni = RemoteFileExists(remoteIniUrl);

                ModifiedValues remoteValues = null;

                // Without a local INI there is nothing to compare, so each file is fetched if the
                // server answers its HEAD probe with 200. remoteValues stays null in this branch.
                if (!File.Exists(localIniPath))
                {
                    needUpdateIni = RemoteFileExists(remoteIniUrl);
                    needUpdateIcons = RemoteFileExists(remoteIconsUrl);
                    Log("Local xfire_games.ini not found, forcing download.");
                }
                else
                {
                    string remoteIniContent;
                    using (var iniClient = new WebClient())
                    {
                        // A network failure here throws WebException, which ends DoWork;
                        // RunWorkerCompleted then still launches the client with the current
                        // files.
                        remoteIniContent = iniClient.DownloadString(remoteIniUrl);
                    }
                    remoteValues = ParseModifiedValues(remoteIniContent);

                    ModifiedValues localValues = ParseModifiedValuesFromFile(localIniPath);

                    // Debug.WriteLine calls are compiled only into debug builds.
                    Debug.WriteLine($"Local INI: {localIniPath}");
                    Debug.WriteLine($"Local values: Last={localValues.Last}, IconsModified={localValues.IconsModified}");
                    Debug.WriteLine($"Remote values: Last={remoteValues.Last}, IconsModified={remoteValues.IconsModified}");

                    // The comparison is strictly greater, so equal or older remote values leave
                    // the file alone. For example, local Last=100 and remote Last=120 sets
                    // needUpdateIni. A missing key reads as 0, so any positive remote value counts
                    // as newer.
                    needUpdateIcons = remoteValues.IconsModified > localValues.IconsModified;
                    needUpdateIni = remoteValues.Last > localValues.Last;
                }

                if (needUpdateIcons || needUpdateIni)
                {
                    // -1 lies outside 0..100, so ProgressChanged only sets the label and swaps the
                    // marquee for an empty block bar.
                    bgWorker.ReportProgress(-1, "New update available. Downloading...");

                    // iconsDownloadSuccess is captured by both completion handlers; the INI
                    // handler reads it to learn whether the DLL got through.
                    anyDownloadSuccessful = false;
                    bool iconsDownloadSuccess = false;

                    // Each file goes to a fixed temp name and is moved into place only after it
                    // arrives without error, so a broken transfer never replaces the current file.
                    string tempPath = Path.GetTempPath();
                    string tempIconsPath = Path.Combine(tempPath, "icons.dll.tmp");
                    string tempIniPath = Path.Combine(tempPath, "xfire_games.ini.tmp");

                    // One WebClient serves both transfers; the handlers for the DLL are attached
                    // before it starts and removed after it ends, so they do not run during the
                    // INI transfer.
                    using (var wc = new WebClient())
                    {
                        // Download icons.dll first
                        if (needUpdateIcons)
                        {
                            // The file is probed again right before the transfer, and a file that
                            // no longer answers is skipped with a log line.
                            if (RemoteFileExists(remoteIconsUrl))
                            {
                                // GetRemoteFileSize returns 0 when the HEAD request fails; the
                                // result only feeds the size in the log message.
                                fileSize = GetRemoteFileSize(remoteIconsUrl);
                                if (fileSize == 0) fileSize = 1;
                                downloadingIcons = true;

                                Log($"Downloading icons.dll ({FormatSize(fileSize)})...");
                                
                                // The worker thread blocks on this event until the completion
                                // handler has finished moving the file, so the INI step and the
                                // final success check see the result.
                                var iconsDone = new System.Threading.ManualResetEventSlim();
                                wc.DownloadProgressChanged += Wc_DownloadProgressChanged;
                                AsyncCompletedEventHandler iconsCompleted = (s, ev) =>
                                {
                                    if (ev.Error == null)
                                    {
                                        Log("Downloaded icons.dll");
                                        
                                        // Move temp file to official path
                                        if (File.Exists(tempIconsPath))
                                        {
                                            try
                                            {
                                                string officialIconsPath = Path.Combine(xfireDir, "icons.dll");
                                                // File.Move throws when the destination already
                                                // exists, so the old DLL is deleted first.
                                                if (File.Exists(officialIconsPath))
                                                {
                                                    File.Delete(officialIconsPath);
                                                }
                                                File.Move(tempIconsPath, officialIconsPath);
                                                iconsDownloadSuccess = true;
                                                anyDownloadSuccessful = true;
                                                
                                                // Only update IconsModified in local INI after successful download
                                                if (remoteValues != null)
                                                {
                                                    // Writes the server's IconsModified into the current
                                                    // local INI, so the next comparison treats the DLL
                                                    // as current. This is skipped when no local INI
                                                    // existed, because remoteValues is null then.
                                                    UpdateLocalIconsModified(localIniPath, remoteValues.IconsModified);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Log($"Failed to move icons.dll: {ex.Message}");
                                                try { File.Delete(tempIconsPath); } catch { }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Log($"Failed to download icons.dll: {ev.Error.Message}");
                                        // A failed transfer leaves no temp file behind; errors
                                        // from the delete itself are ignored.
                                        try { File.Delete(tempIconsPath); } catch { }
                                    }
                                    // Every branch of the handler reaches this line, so the Wait
                                    // below returns once the transfer has ended, whatever its
                                    // result.
                                    iconsDone.Set();
                                };
                                wc.DownloadFileCompleted += iconsCompleted;

                                wc.DownloadFileAsync(new Uri(remoteIconsUrl), tempIconsPath);
                                
                                // Wait for icons.dll download and its completed handler to finish
                                iconsDone.Wait();
                                
                                wc.DownloadProgressChanged -= Wc_DownloadProgressChanged;
                                wc.DownloadFileCompleted -= iconsCompleted;
                                // Resets the bar to 0 before the next file starts.
                                bgWorker.ReportProgress(0);
                            }
                            else
                            {
                                Log("The file 'icons.dll' was not found on the remote server.");
                            }
                        }

                        // Download xfire_games.ini second
                        if (needUpdateIni)
                        {
                            if (RemoteFileExists(remoteIniUrl))
                            {
                                fileSize = GetRemoteFileSize(remoteIniUrl);
                                if (fileSize == 0) fileSize = 1;
                                // Switches the status text in the progress handler to the INI
                                // name.
                                downloadingIcons = false;

                                Log($"Downloading xfire_games.ini ({FormatSize(fileSize)})...");
                                
                                var iniDone = new System.Threading.ManualResetEventSlim();
                                wc.DownloadProgressChanged += Wc_DownloadProgressChanged;
                                // On success this replaces the local INI with the temp copy, which
                                // also replaces every timestamp it held with the server's values.
                                wc.DownloadFileCompleted += (s, ev) =>
                                {
                                    if (ev.Error == null)
                                    {
                                        Log("Downloaded xfire_games.ini");
                                        
                                        // Move temp file to official path
                                        if (File.Exists(tempIniPath))
                                        {
                                            try
                                            {
                                                // Uses the same delete-then-move step as the DLL,
                                                // because File.Move will not overwrite an existing
                                                // file.
                                                if (File.Exists(localIniPath))
                                                {
                                                    File.Delete(localIniPath);
                                                }
                                                File.Move(tempIniPath, localIniPath);
                                                anyDownloadSuccessful = true;

                                                // The new list carries the server's IconsModified: keep icons.dll outdated until it is downloaded
                                                if (needUpdateIcons && !iconsDownloadSuccess)
                                                {
                                                    UpdateLocalIconsModified(localIniPath, 0);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Log($"Failed to move xfire_games.ini: {ex.Message}");
                                                try { File.Delete(tempIniPath); } catch { }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Log($"Failed to download xfire_games.ini: {ev.Error.Message}");
                                        try { File.Delete(tempIniPath); } catch { }
                                    }
                                    // Every branch reaches this Set, so iniDone.Wait below always
                                    // returns once the transfer ends.
                                    iniDone.Set();
                                };

                                wc.DownloadFileAsync(new Uri(remoteIniUrl), tempIniPath);
                                
                                // Wait for xfire_games.ini download and its completed handler to finish
                                iniDone.Wait();
                                
                                wc.DownloadProgressChanged -= Wc_DownloadProgressChanged;
                                // The bar is left at 0 here; the final 100 is reported only after
                                // the success check.
                                bgWorker.ReportProgress(0);
                            }
                            else
                            {
                                Log("The file 'xfire_games.ini' was not found on the remote server.");
                            }
                        }

                        // Partial success counts: if either file made it, the run reports
                        // "update". If neither did, this message string goes to
                        // RunWorkerCompleted, which shows it and still launches the client.
                        if (!anyDownloadSuccessful)
                        {
                            string failMsg = "Failed to download required files. Launching Xfire anyway.";
                            Log(failMsg);
                            e.Result = failMsg;
                            return;
                        }
                    }

                    bgWorker.ReportProgress(100, "Download complete.");
                    e.Result = "update";
                }
                else
                {
                    e.Result = "no_update";
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // The specific exception types are caught before Exception so that
                // RunWorkerCompleted can branch on them. In each case the exception object itself
                // becomes the result.
                e.Result = ex;
                Log($"UnauthorizedAccessException: {ex.Message}");
            }
            catch (WebException ex)
            {
                e.Result = ex;
                Log($"WebException: {ex.Message}");
            }
            catch (FileNotFoundException ex)
            {
                e.Result = ex;
                Log($"FileNotFoundException: {ex.Message}");
            }
            catch (Exception ex)
            {
                e.Result = ex;
                Log($"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Raised by the WebClient while DownloadFileAsync runs; it forwards the percentage through
        /// ReportProgress so the controls change on the UI thread. At 42% of the DLL, for example,
        /// the label reads "Downloading icons.dll (42%)".
        /// </summary>
        private void Wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            int percent = e.ProgressPercentage;
            string fileDownloading = downloadingIcons ? "icons.dll" : "xfire_games.ini";
            bgWorker.ReportProgress(percent, $"Downloading {fileDownloading} ({percent}%)");
        }

        /// <summary>
        /// Runs on the UI thread. A value from 0 to 100 switches the bar to block style if needed
        /// and sets it. -1 only leaves marquee mode at 0. Any other value changes the label alone,
        /// when a state object is passed.
        /// </summary>
        private void BgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null)
                lblStatus.Text = e.UserState.ToString();

            if (e.ProgressPercentage >= 0 && e.ProgressPercentage <= 100)
            {
                if (progressBar.Style != ProgressBarStyle.Blocks)
                {
                    progressBar.Style = ProgressBarStyle.Blocks;
                    progressBar.MarqueeAnimationSpeed = 0;
                }
                progressBar.Value = e.ProgressPercentage;
                // The repaint keeps the percentage drawn by ProgressBar_Paint in step with the new
                // value.
                progressBar.Invalidate();
            }
            else if (e.ProgressPercentage == -1)
            {
                if (progressBar.Style == ProgressBarStyle.Marquee)
                {
                    progressBar.Style = ProgressBarStyle.Blocks;
                    progressBar.Value = 0;
                    progressBar.MarqueeAnimationSpeed = 0;
                    progressBar.Invalidate();
                }
            }
        }

        private void BgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The bar is filled whatever the outcome, before the result is examined.
            progressBar.Value = 100;
            progressBar.Invalidate();

            // String results are the normal endings. "update" and "no_update" set a status line,
            // and any other string is a failure message from DoWork, shown as it is. Each string
            // case launches the client and closes the form.
            if (e.Result is string res)
            {
                if (res == "update")
                {
                    lblStatus.Text = "Update downloaded. Launching Xfire...";
                    Log("Update downloaded successfully.");
                    LaunchXfire();
                    Close();
                }
                else if (res == "no_update")
                {
                    lblStatus.Text = "No updates found. Launching Xfire...";
                    Log("No updates found.");
                    LaunchXfire();
                    Close();
                }
                else if (res == "skip_update")
                {
                    LaunchXfire();
                    Close();
                }
                else
                {
                    lblStatus.Text = res;
                    LaunchXfire();
                    Close();
                }
            }
            else if (e.Result is FileNotFoundException fnfEx)
            {
                // A missing file counts as a warning and the client is still started; if the
                // executable itself is missing, LaunchXfire then reports that with its own message
                // box.
                string warningMsg = $"Warning: Missing file '{fnfEx.Message}'.";
                lblStatus.Text = warningMsg;
                Log(warningMsg);
                Log($"The file '{fnfEx.Message}' was not found or could not be downloaded.");
                LaunchXfire();
                Close();
            }
            else if (e.Result is WebException webEx)
            {
                // Network errors during the check or the transfers also fall back to starting the
                // client with the files already present.
                string warningMsg = "Warning: Network error occurred.";
                lblStatus.Text = warningMsg;
                Log(warningMsg);
                Log("Network error occurred while downloading updates: " + webEx.Message);
                Log("Launching Xfire.");
                LaunchXfire();
                Close();
            }
            else if (e.Result is UnauthorizedAccessException uaEx)
            {
                // Access denied stops the run: an error box is shown and the form closes without
                // launching the client.
                string errMsg = "Error occurred: Access denied.";
                lblStatus.Text = errMsg;
                Log(errMsg);
                Log(uaEx.Message);
                Log("Cannot continue.");
                MessageBox.Show(this, $"Access denied:\n{uaEx.Message}", "Xfire Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
            else if (e.Result is Exception ex)
            {
                // This branch comes after the specific types because those all derive from
                // Exception and must reach their own branches first. It shows an error and closes
                // without launching.
                string errMsg = "Error occurred.";
                lblStatus.Text = errMsg;
                Log(errMsg);
                Log(ex.Message);
                Log("Cannot continue.");
                MessageBox.Show(this, ex.Message, "Xfire Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
            else
            {
                // Reached only when the result is null or of another type; the form closes without
                // launching anything.
                string errMsg = "Unknown error.";
                lblStatus.Text = errMsg;
                Log(errMsg);
                Close();
            }

            try
            {
                // The log is closed only after the branch above has run, and the field is nulled
                // so later Log calls do nothing.
                if (logWriter != null)
                {
                    logWriter.Flush();
                    logWriter.Close();
                    logWriter = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends a HEAD request with a 5-second timeout and returns true only for status 200.
        /// GetResponse throws WebException on error statuses and network failures, which become
        /// false; other exception types, such as one for a malformed URL, reach the caller.
        /// </summary>
        private bool RemoteFileExists(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 5000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the executable through the shell. A failed start or a missing file is logged and
        /// shown in a message box but not rethrown, so the caller still closes the form.
        /// </summary>
        private void LaunchXfire()
        {
            if (File.Exists(xfireExePath))
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo()
                    {
                        FileName = xfireExePath,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    Log($"Failed to launch Xfire.exe: {ex.Message}");
                    MessageBox.Show(this, $"Failed to launch Xfire.exe:\n{ex.Message}", "Xfire Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                Log($"Xfire executable not found: {xfireExePath}");
                MessageBox.Show(this, $"Xfire executable not found:\n{xfireExePath}", "Xfire Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void KillXfireProcesses()
        {
            // Names are given without an extension, as GetProcessesByName expects.
            string[] processNames = { "xfire", "xfire64", "xfencoder" };
            foreach (string name in processNames)
            {
                var procs = Process.GetProcessesByName(name);
                foreach (var p in procs)
                {
                    try
                    {
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                    catch
                    {
                        // A failure for one process is logged and the loop goes on with the rest.
                        Log($"Failed to kill process {p.ProcessName} (ID: {p.Id})");
                    }
                }
            }
        }

        /// <summary>
        /// Holds the two [Modified] timestamps; 0 stands for a value that was missing or not a
        /// number.
        /// </summary>
        private class ModifiedValues
        {
            public long Last = 0;
            public long IconsModified = 0;
        }

        /// <summary>
        /// Parses the downloaded remote text. The section regex takes everything after "[Modified]"
        /// up to a newline followed by "[", or up to the end of the text. Keys match
        /// case-insensitively, with optional spaces around "=". For example,
        /// "[Modified]\nLast=120\nIconsModified=7\n[Games]" gives Last=120 and IconsModified=7.
        /// </summary>
        private ModifiedValues ParseModifiedValues(string iniContent)
        {
            ModifiedValues values = new ModifiedValues();
            Regex modifiedSectionRegex = new Regex(@"\[Modified\](.*?)(?=\r?\n\[|\Z)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Match match = modifiedSectionRegex.Match(iniContent);
            if (match.Success)
            {
                string sectionContent = match.Groups[1].Value;
                Regex lastRegex = new Regex(@"Last\s*=\s*(\d+)", RegexOptions.IgnoreCase);
                Regex iconsRegex = new Regex(@"IconsModified\s*=\s*(\d+)", RegexOptions.IgnoreCase);
                Match lastMatch = lastRegex.Match(sectionContent);
                // TryParse fails on digits that overflow a long, which leaves the default of 0.
                if (lastMatch.Success && long.TryParse(lastMatch.Groups[1].Value, out long lastVal))
                    values.Last = lastVal;
                Match iconsMatch = iconsRegex.Match(sectionContent);
                if (iconsMatch.Success && long.TryParse(iconsMatch.Groups[1].Value, out long iconsVal))
                    values.IconsModified = iconsVal;
            }
            return values;
        }

        /// <summary>
        /// Reads the local INI line by line and is stricter than the remote parser: keys must be
        /// written with no space before "=", so "Last = 120" leaves Last at 0. Read errors are
        /// logged and return zeros, which make any positive remote timestamp look newer.
        /// </summary>
        private ModifiedValues ParseModifiedValuesFromFile(string filePath)
        {
            ModifiedValues values = new ModifiedValues();
            try
            {
                using (var reader = new StreamReader(filePath))
                {
                    string line;
                    bool inModifiedSection = false;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            // Once inside [Modified], the next section header ends the scan.
                            if (inModifiedSection)
                            {
                                break;
                            }
                            if (line.Equals("[Modified]", StringComparison.OrdinalIgnoreCase))
                                inModifiedSection = true;
                        }
                        else if (inModifiedSection)
                        {
                            if (line.StartsWith("Last=", StringComparison.OrdinalIgnoreCase))
                            {
                                string[] parts = line.Split('=');
                                // Split gives exactly two parts only when the line holds a single
                                // "=", so "Last=120" gives 120 and "Last=1=2" is ignored.
                                if (parts.Length == 2 && long.TryParse(parts[1], out long val))
                                    values.Last = val;
                            }
                            else if (line.StartsWith("IconsModified=", StringComparison.OrdinalIgnoreCase))
                            {
                                string[] parts = line.Split('=');
                                if (parts.Length == 2 && long.TryParse(parts[1], out long val))
                                    values.IconsModified = val;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to parse local INI file: {ex.Message}");
            }
            return values;
        }

        /// <summary>
        /// Looks first under WOW6432Node, where keys of 32-bit programs appear on 64-bit Windows,
        /// then under the plain SOFTWARE key. It falls back to a fixed folder under ProgramData
        /// when neither key holds CommonDataPath.
        /// </summary>
        private string GetCommonDataPath()
        {
            string subKey32 = @"SOFTWARE\WOW6432Node\Xfire";
            string subKey64 = @"SOFTWARE\Xfire";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey32))
            {
                if (key != null)
                {
                    object v = key.GetValue("CommonDataPath");
                    if (v != null) return v.ToString();
                }
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey64))
            {
                if (key != null)
                {
                    object v = key.GetValue("CommonDataPath");
                    if (v != null) return v.ToString();
                }
            }
            return @"C:\ProgramData\Xfire";
        }

        /// <summary>
        /// Uses the same lookup order as GetCommonDataPath but reads the key's default, unnamed
        /// value as the install folder.
        /// </summary>
        private string GetInstallPath()
        {
            string subKey32 = @"SOFTWARE\WOW6432Node\Xfire";
            string subKey64 = @"SOFTWARE\Xfire";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey32))
            {
                if (key != null)
                {
                    object v = key.GetValue("");
                    if (v != null) return v.ToString();
                }
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey64))
            {
                if (key != null)
                {
                    object v = key.GetValue("");
                    if (v != null) return v.ToString();
                }
            }
            return @"C:\Program Files\Xfire";
        }

        /// <summary>
        /// Asks for only the first maxBytes bytes with a Range header, then reads at most maxBytes
        /// characters in one Read call, which can return fewer. Network errors are logged and
        /// rethrown to the caller.
        /// </summary>
        private string DownloadIniHeader(string url, int maxBytes)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.AddRange(0, maxBytes - 1);
                request.Timeout = 10000;

                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    char[] buffer = new char[maxBytes];
                    int read = reader.Read(buffer, 0, maxBytes);
                    return new string(buffer, 0, read);
                }
            }
            catch (WebException ex)
            {
                Log($"Failed to download INI header: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Sends a HEAD request and returns Content-Length as the server reports it; this is -1
        /// when the header is absent, and 0 after a WebException.
        /// </summary>
        private long GetRemoteFileSize(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 5000;
                using (var response = request.GetResponse())
                {
                    return response.ContentLength;
                }
            }
            catch (WebException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Divides by 1024 per step. For example, 512 gives "512 B", 1536 gives "1.50 KB" and
        /// 3145728 gives "3.00 MB"; the decimal separator follows the current culture.
        /// </summary>
        private string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            double kb = bytes / 1024.0;
            if (kb < 1024) return kb.ToString("F2") + " KB";
            double mb = kb / 1024.0;
            return mb.ToString("F2") + " MB";
        }

        /// <summary>
        /// Writes IconsModified into the [Modified] section. It replaces an existing line, inserts
        /// one before the next header when the section lacks it, appends it when the section runs
        /// to the end of the file, or appends a whole new section when none exists. A missing file
        /// is left alone, and errors are logged rather than thrown, so the completion handlers that
        /// call this carry on.
        /// </summary>
        private void UpdateLocalIconsModified(string filePath, long newIconsModifiedValue)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return;
                }

                string[] lines = File.ReadAllLines(filePath);
                bool updated = false;
                bool inModifiedSection = false;

                // Find [Modified] section and update IconsModified
                for (int i = 0; i < lines.Length; i++)
                {
                    string trimmed = lines[i].Trim();
                    
                    if (trimmed.Equals("[Modified]", StringComparison.OrdinalIgnoreCase))
                    {
                        inModifiedSection = true;
                    }
                    else if (inModifiedSection)
                    {
                        if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                        {
                            // Next section - insert IconsModified before leaving this section
                            var linesList = lines.ToList();
                            // Inserting at index i puts the key just above the next header, so
                            // "[Modified]", "Last=120", "[Games]" becomes "[Modified]",
                            // "Last=120", "IconsModified=7", "[Games]".
                            linesList.Insert(i, $"IconsModified={newIconsModifiedValue}");
                            File.WriteAllLines(filePath, linesList.ToArray());
                            updated = true;
                            break;
                        }
                        else if (trimmed.StartsWith("IconsModified=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only a line starting with "IconsModified=", matched
                            // case-insensitively after trimming, is replaced; the rest of the file
                            // is written back unchanged.
                            lines[i] = $"IconsModified={newIconsModifiedValue}";
                            File.WriteAllLines(filePath, lines);
                            updated = true;
                            break;
                        }
                    }
                }

                // If we're still in [Modified] section at end of file, add IconsModified line
                if (inModifiedSection && !updated)
                {
                    var linesList = lines.ToList();
                    linesList.Add($"IconsModified={newIconsModifiedValue}");
                    File.WriteAllLines(filePath, linesList.ToArray());
                    updated = true;
                }
                
                // If [Modified] section doesn't exist at all, add it
                if (!inModifiedSection)
                {
                    using (var writer = File.AppendText(filePath))
                    {
                        // The blank line keeps the new section from joining the last line of the
                        // existing content.
                        writer.WriteLine();
                        writer.WriteLine("[Modified]");
                        writer.WriteLine($"IconsModified={newIconsModifiedValue}");
                    }
                    updated = true;
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to update IconsModified in INI: {ex.Message}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
