/*
 * Fetches a text manifest over HTTP(S) and, if it announces a newer build for a matching channel,
 * downloads, verifies and installs that build. CheckForUpdates validates the fixed manifest URL
 * and downloads and parses the manifest on a BackgroundWorker via ParseManifest. Its completion
 * handler then filters by ChannelMatches and version number and asks the user. On consent,
 * DownloadAndInstall shows a modal progress dialog while a second worker downloads the executable
 * to the temp folder, compares its ComputeSha256 hash with the manifest value and writes a batch
 * script. On success the script is started and the application exits, so the script can copy the
 * new file over the executable once it is released.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace GhostSplitAlpha
{
    /// <summary>
    /// Prüft eine Textdatei auf einem Webserver und installiert dort bereitgestellte Updates.
    /// </summary>
    internal static class UpdateManager
    {
        /// <summary>
        /// Applied by TimeoutWebClient to both the request timeout and the read/write timeout, so a
        /// stalled server fails a step after 30 seconds instead of hanging the worker.
        /// </summary>
        private const int TimeoutMilliseconds = 30000;

        /// <summary>
        /// silent suppresses every message box up to the point where an update is offered; the
        /// offer itself and everything after it are always shown. english selects the language of
        /// all user-facing texts.
        /// </summary>
        public static void CheckForUpdates(IWin32Window owner, bool english, bool silent)
        {
            // The manifest URL passes the same check as download URLs before any network work
            // starts; if it fails, the check ends here without contacting a server.
            if (!IsValidUrl("https://updates.example:8075/ghostsplit/update.txt"))
            {
                if (!silent)
                {
                    MessageBox.Show(english
                            ? "The update URL has not been configured."
                            : "Die Update-URL wurde noch nicht eingerichtet.",
                        "GhostSplit Update",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                return;
            }

            BackgroundWorker worker = new BackgroundWorker();
            // Runs on a thread-pool thread; any exception from the download or from ParseManifest
            // is caught by BackgroundWorker and arrives as e.Error in the completed handler.
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                // This is a process-wide setting, so it also applies to any later connection the
                // process makes through the same networking stack.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (TimeoutWebClient client = new TimeoutWebClient(TimeoutMilliseconds))
                {
                    // Used when decoding the manifest text, so non-ASCII characters in Notes come
                    // through intact.
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("User-Agent", "GhostSplit/3.6 Beta 2");
                    string manifest = client.DownloadString("https://updates.example:8075/ghostsplit/update.txt");
                    e.Result = ParseManifest(manifest);
                }
            };

            // Raised on the thread that called RunWorkerAsync when that thread has a Windows Forms
            // synchronization context, which is what allows message boxes and the download dialog
            // to be created here.
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                if (e.Error != null)
                {
                    if (!silent)
                    {
                        // This text is shown for any worker failure, including a manifest that
                        // ParseManifest rejects; the appended exception message tells the cases
                        // apart.
                        MessageBox.Show((english
                                    ? "The update server could not be reached."
                                    : "Der Update-Server konnte nicht erreicht werden.") + Environment.NewLine + Environment.NewLine
                                + e.Error.Message,
                            "GhostSplit Update",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }

                    return;
                }

                UpdateInfo update = e.Result as UpdateInfo;
                if (update == null) return;

                if (!ChannelMatches(update.Channel))
                {
                    if (!silent)
                    {
                        MessageBox.Show(english
                                ? "No update is available for this update channel."
                                : "Für diesen Update-Kanal ist kein Update verfügbar.",
                            "GhostSplit Update",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }

                    return;
                }

                // The installed build is compared as an integer: a manifest VersionNumber of 36 or
                // lower counts as not newer, while 37 goes on to the offer.
                if (update.VersionNumber <= 36)
                {
                    if (!silent)
                    {
                        MessageBox.Show(english
                                ? "GhostSplit is up to date."
                                : "GhostSplit ist auf dem neuesten Stand.",
                            "GhostSplit Update",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }

                    return;
                }

                string text = english
                    ? "A new GhostSplit version is available."
                    : "Eine neue GhostSplit-Version ist verfügbar.";
                text += Environment.NewLine + Environment.NewLine
                        + (english ? "Installed: " : "Installiert: ") + "3.6 Beta 2 – Build 240726.01";
                text += Environment.NewLine + (english ? "Available: " : "Verfügbar: ") + update.Version;
                if (!String.IsNullOrWhiteSpace(update.Build))
                {
                    text += " – Build " + update.Build;
                }

                // Notes is a single manifest line, so a literal backslash-n in the value becomes a
                // real line break here; for example, "Fix A\nFix B" is shown on two lines.
                if (!String.IsNullOrWhiteSpace(update.Notes))
                {
                    text += Environment.NewLine + Environment.NewLine
                            + (english ? "Changes:" : "Änderungen:") + Environment.NewLine
                            + update.Notes.Replace("\\n", Environment.NewLine);
                }

                text += Environment.NewLine + Environment.NewLine
                        + (english ? "Download and install now?" : "Jetzt herunterladen und installieren?");

                // Mandatory updates get OK/Cancel and all others Yes/No; both button sets still
                // let the user decline.
                DialogResult result = MessageBox.Show(text,
                    "GhostSplit Update",
                    update.Mandatory ? MessageBoxButtons.OKCancel : MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                // Only the affirmative button of the set that was shown counts as consent; Cancel,
                // No or closing the box ends without installing.
                bool install = update.Mandatory
                    ? result == DialogResult.OK
                    : result == DialogResult.Yes;

                if (install)
                {
                    // Still on the UI thread, so the modal dialog in DownloadAndInstall blocks
                    // here until the download finishes.
                    DownloadAndInstall(owner, english, update);
                }
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Requires a valid DownloadUrl and a non-empty Sha256, and otherwise reports the problem
        /// without downloading. On success it starts the update script and exits the application.
        /// </summary>
        private static void DownloadAndInstall(IWin32Window owner, bool english, UpdateInfo update)
        {
            if (!IsValidUrl(update.DownloadUrl))
            {
                MessageBox.Show(english
                        ? "The download URL is invalid."
                        : "Die Download-URL ist ungültig.",
                    "GhostSplit Update",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            if (String.IsNullOrWhiteSpace(update.Sha256))
            {
                MessageBox.Show(english
                        ? "The update file contains no SHA-256 checksum."
                        : "Die Update-Datei enthält keine SHA-256-Prüfsumme.",
                    "GhostSplit Update",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // The ControlBox is off, so the user cannot close the window; only the completed
            // handler closes it.
            Form downloadForm = new Form();
            downloadForm.Text = english ? "Downloading GhostSplit update" : "GhostSplit-Update herunterladen";
            downloadForm.ClientSize = new Size(470, 115);
            downloadForm.StartPosition = FormStartPosition.CenterParent;
            downloadForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            downloadForm.MaximizeBox = false;
            downloadForm.MinimizeBox = false;
            downloadForm.ControlBox = false;
            downloadForm.Font = new Font("Segoe UI", 9.0f);

            Label label = new Label();
            label.Text = english ? "Downloading the new version..." : "Die neue Version wird heruntergeladen...";
            label.Location = new Point(18, 18);
            label.AutoSize = true;

            ProgressBar progressBar = new ProgressBar();
            progressBar.Location = new Point(18, 50);
            progressBar.Size = new Size(434, 22);
            // Marquee style is used because the synchronous DownloadFile call reports no byte
            // progress.
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 25;

            downloadForm.Controls.Add(label);
            downloadForm.Controls.Add(progressBar);

            string currentExe = Application.ExecutablePath;
            string updateDir = Path.Combine(Path.GetTempPath(), "GhostSplit_Update");
            // CreateDirectory does nothing if the folder already exists; the fixed file names
            // inside it mean each run reuses and overwrites the same files.
            Directory.CreateDirectory(updateDir);
            string newExe = Path.Combine(updateDir, "GhostSplit_new.exe");
            string updateScript = Path.Combine(updateDir, "GhostSplit_Update.cmd");

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Removes a leftover file from an earlier attempt, so the size and hash checks
                // only ever see this download.
                if (File.Exists(newExe)) File.Delete(newExe);

                using (TimeoutWebClient client = new TimeoutWebClient(TimeoutMilliseconds))
                {
                    client.Headers.Add("User-Agent", "GhostSplit/3.6 Beta 2");
                    client.DownloadFile(update.DownloadUrl, newExe);
                }

                FileInfo downloadedFile = new FileInfo(newExe);
                // An empty response is rejected before hashing, so it fails as an empty file
                // rather than as a checksum mismatch.
                if (!downloadedFile.Exists || downloadedFile.Length <= 0)
                {
                    throw new InvalidDataException(english
                        ? "The downloaded file is empty."
                        : "Die heruntergeladene Datei ist leer.");
                }

                string actualHash = ComputeSha256(newExe);
                // Spaces and dashes are stripped and the comparison ignores case; for example,
                // "AB-CD EF" normalizes to "ABCDEF" and matches "abcdef" from ComputeSha256.
                string expectedHash = NormalizeHash(update.Sha256);
                if (!String.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    // Deletion is best effort, and any error is swallowed so that the checksum
                    // exception is the one reported. Because of the throw, no script is written.
                    try { File.Delete(newExe); } catch { }
                    throw new InvalidDataException(english
                        ? "The SHA-256 checksum does not match."
                        : "Die SHA-256-Prüfsumme stimmt nicht.");
                }

                // The script retries once per second to copy the new file over the old path, since
                // the copy fails while the running executable is locked. Once TRIES reaches 30 it
                // continues whether or not the copy succeeded. It then starts the old path,
                // deletes the download and deletes itself via %~f0.
                string script =
                    "@echo off\r\n" +
                    "setlocal\r\n" +
                    "set OLD=" + EscapeBatchValue(currentExe) + "\r\n" +
                    "set NEW=" + EscapeBatchValue(newExe) + "\r\n" +
                    "set TRIES=0\r\n" +
                    ":wait\r\n" +
                    "timeout /t 1 /nobreak >nul\r\n" +
                    "set /a TRIES+=1\r\n" +
                    "copy /y \"%NEW%\" \"%OLD%\" >nul 2>&1\r\n" +
                    "if errorlevel 1 if %TRIES% lss 30 goto wait\r\n" +
                    "start \"\" \"%OLD%\"\r\n" +
                    "del /q \"%NEW%\" >nul 2>&1\r\n" +
                    "del /q \"%~f0\" >nul 2>&1\r\n";
                // Written in the current culture's OEM code page, the code page cmd.exe usually
                // reads batch files in, so paths with non-ASCII characters stay intact.
                File.WriteAllText(updateScript, script, Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
            };

            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                // Closing the form ends ShowDialog in DownloadAndInstall, which then disposes it.
                downloadForm.Close();

                if (e.Error != null)
                {
                    // Covers network errors, the empty-file case and a checksum mismatch; nothing
                    // is started and the application keeps running.
                    MessageBox.Show(e.Error.Message,
                        "GhostSplit Update",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                MessageBox.Show(english
                        ? "The update has been downloaded. GhostSplit will now restart."
                        : "Das Update wurde heruntergeladen. GhostSplit wird jetzt neu gestartet.",
                    "GhostSplit Update",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // The script is started hidden through the shell, and Application.Exit follows at
                // once so the process ends and releases the executable the script is waiting to
                // overwrite.
                Process.Start(new ProcessStartInfo
                {
                    FileName = updateScript,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                Application.Exit();
            };

            // Starting the worker from Shown ensures the dialog is visible before the completed
            // handler can close it.
            downloadForm.Shown += delegate { worker.RunWorkerAsync(); };
            downloadForm.ShowDialog(owner);
            downloadForm.Dispose();
        }

        /// <summary>
        /// Keys are case-insensitive, the value is everything after the first '=', and a later
        /// duplicate key overwrites an earlier one. Throws InvalidDataException for an empty
        /// manifest or a missing VersionNumber; the caller receives this as the worker's error.
        /// </summary>
        private static UpdateInfo ParseManifest(string manifest)
        {
            if (String.IsNullOrWhiteSpace(manifest))
            {
                throw new InvalidDataException("Die Update-Datei ist leer.");
            }

            UpdateInfo result = new UpdateInfo();
            // Removing carriage returns first makes CRLF and LF manifests split the same way.
            string[] lines = manifest.Replace("\r", "").Split('\n');
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;

                int separator = line.IndexOf('=');
                // Skips lines with no '=' and lines starting with '=' (an empty key);
                // "Version=1=2" keeps "1=2" as the value.
                if (separator <= 0) continue;

                string key = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();

                // A failed TryParse leaves VersionNumber at 0, which the check below catches.
                // Mandatory ends up false for anything but a true literal, so "yes" gives false.
                // Unknown keys are ignored.
                if (key.Equals("VersionNumber", StringComparison.OrdinalIgnoreCase))
                    Int32.TryParse(value, out result.VersionNumber);
                else if (key.Equals("Version", StringComparison.OrdinalIgnoreCase))
                    result.Version = value;
                else if (key.Equals("Build", StringComparison.OrdinalIgnoreCase))
                    result.Build = value;
                else if (key.Equals("Channel", StringComparison.OrdinalIgnoreCase))
                    result.Channel = value;
                else if (key.Equals("DownloadUrl", StringComparison.OrdinalIgnoreCase))
                    result.DownloadUrl = value;
                else if (key.Equals("Sha256", StringComparison.OrdinalIgnoreCase))
                    result.Sha256 = value;
                else if (key.Equals("Notes", StringComparison.OrdinalIgnoreCase))
                    result.Notes = value;
                else if (key.Equals("Mandatory", StringComparison.OrdinalIgnoreCase))
                    Boolean.TryParse(value, out result.Mandatory);
            }

            if (result.VersionNumber <= 0)
            {
                throw new InvalidDataException("VersionNumber fehlt oder ist ungültig.");
            }

            if (String.IsNullOrWhiteSpace(result.Version))
            {
                // Fallback so the offer always has a display version; VersionNumber=37 without a
                // Version line shows "37".
                result.Version = result.VersionNumber.ToString();
            }

            return result;
        }

        private static Boolean ChannelMatches(string serverChannel)
        {
            // An empty or missing Channel matches every installation.
            if (String.IsNullOrWhiteSpace(serverChannel)) return true;
            // The installed channel here is Beta, so this branch applies: Beta or Stable is
            // accepted in any case, so "stable" matches and "Alpha" does not.
            if (String.Equals("Beta", "Beta", StringComparison.OrdinalIgnoreCase))
            {
                return String.Equals(serverChannel, "Beta", StringComparison.OrdinalIgnoreCase)
                    || String.Equals(serverChannel, "Stable", StringComparison.OrdinalIgnoreCase);
            }

            return String.Equals("Beta", serverChannel, StringComparison.OrdinalIgnoreCase);
        }

        private static Boolean IsValidUrl(string url)
        {
            Uri uri;
            // Accepts only absolute http or https URLs; empty text, or text containing DEIN-SERVER
            // in any letter case, is rejected before parsing.
            return !String.IsNullOrWhiteSpace(url)
                && url.IndexOf("DEIN-SERVER", StringComparison.OrdinalIgnoreCase) < 0
                && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private static string ComputeSha256(string filename)
        {
            using (FileStream stream = File.OpenRead(filename))
            using (SHA256 sha = SHA256.Create())
            {
                // The 32-byte digest becomes 64 lowercase hex characters, the form that the
                // normalized manifest value is compared against.
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }

                return builder.ToString();
            }
        }

        private static string NormalizeHash(string value)
        {
            // Null becomes empty; spaces and dashes are removed anywhere, and Trim then strips
            // other outer whitespace such as tabs.
            return (value ?? "").Replace(" ", "").Replace("-", "").Trim();
        }

        private static string EscapeBatchValue(string value)
        {
            // Carets are doubled before the escapes for &, |, < and > are added, so those new
            // carets are not doubled again; "C:\A&B" becomes "C:\A^&B" and "50%" becomes "50%%".
            return (value ?? "").Replace("%", "%%")
                                .Replace("^", "^^")
                                .Replace("&", "^&")
                                .Replace("|", "^|")
                                .Replace("<", "^<")
                                .Replace(">", "^>");
        }

        /// <summary>
        /// WebClient exposes no timeout setting, so each request it creates is adjusted here before
        /// it is sent.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            private readonly int timeout;

            public TimeoutWebClient(int timeout)
            {
                this.timeout = timeout;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request != null)
                {
                    // Timeout covers getting the response, and ReadWriteTimeout covers reading the
                    // body, which matters for the larger executable download.
                    request.Timeout = timeout;
                    HttpWebRequest http = request as HttpWebRequest;
                    if (http != null)
                    {
                        http.ReadWriteTimeout = timeout;
                        http.AllowAutoRedirect = true;
                    }
                }

                return request;
            }
        }
    }
}
