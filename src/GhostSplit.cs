/*
 * Holds license state and builds the license dialogs of a Windows Forms app. LicenseInfo carries a
 * license's fields and works out Pro status and feature checks from Edition and Features.
 * LicenseActivationForm shows this PC's UUID and two key boxes, which can be filled from a file
 * read through LicenseManager.Load, and the caller reads the box text after the dialog closes.
 * AboutForm shows the current license tier, opens a payment page and starts an update check. It
 * also requests a trial by posting a name and the UUID on a background thread, then checks the
 * returned keys with LicenseManager.LoadKeys before storing them with ImportKeysToUserStore.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using System.Windows.Forms;

namespace GhostSplitAlpha
{
    /// <summary>
    /// Plain data holder for one license; its defaults describe the "no license" state: not valid,
    /// Free edition, empty keys, and a preset error text.
    /// </summary>
    internal sealed class LicenseInfo
    {
        public bool IsValid;
        public bool IsTrial;
        public DateTime TrialStart;
        public DateTime TrialEnd;
        /// <summary>
        /// True only when IsValid is set and Edition equals "Pro", ignoring case, so the default
        /// Edition "Free" or an unvalidated license never counts as Pro.
        /// </summary>
        public bool IsPro
        {
            get
            {
                return IsValid && string.Equals(Edition, "Pro", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Feature flags count only for Pro licenses; a non-Pro license returns false even if
        /// Features lists the name.
        /// </summary>
        public bool HasFeature(string feature)
        {
            if (!IsPro)
            {
                return false;
            }

            // Features may be separated by commas or semicolons, and a null value is treated as
            // empty. For example, "Ftp; Folders" splits into "Ftp" and " Folders", and the trim
            // below makes "folders" match.
            string[] items = (Features ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string item in items)
            {
                // The comparison ignores case, and the first match ends the loop.
                if (string.Equals(item.Trim(), feature, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Preset message shown when no license has been loaded. The activation dialog shows it in
        /// German mode when a chosen file yields no keys.
        /// </summary>
        public string Error = "Keine Lizenz aktiviert";
        public string Name = "";
        public string Edition = "Free";
        public string LicenseId = "";
        public string MachineUuid = "";
        public string ValidUntil = "";
        public string Features = "";
        public string PrimaryKey = "";
        public string SecondaryKey = "";
        public string SourcePath = "";
    }

    /// <summary>
    /// Modal dialog for entering or loading the two license keys; the caller reads PrimaryKey and
    /// SecondaryKey after ShowDialog returns OK.
    /// </summary>
    internal sealed class LicenseActivationForm : Form
    {
        /// <summary>
        /// Chooses between the English and German texts for every label, button and message in this
        /// dialog.
        /// </summary>
        private readonly bool english;
        private TextBox primary;
        private TextBox secondary;

        /// <summary>
        /// Returns the box text exactly as typed or loaded, without trimming.
        /// </summary>
        public string PrimaryKey
        {
            get { return primary.Text; }
        }

        public string SecondaryKey
        {
            get { return secondary.Text; }
        }

        public LicenseActivationForm(bool english)
        {
            this.english = english;
            Text = english ? "Activate GhostSplit license" : "GhostSplit Lizenz aktivieren";
            ClientSize = new Size(650, 365);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.0f);

            Controls.Add(new Label { Text = english ? "Windows UUID of this PC:" : "Windows-UUID dieses PCs:", Location = new Point(18, 18), AutoSize = true });
            // The UUID box is read-only so the user can select and copy the value for a license
            // request but cannot change it.
            TextBox uuid = new TextBox { Text = LicenseManager.GetMachineUuid(), Location = new Point(18, 40), Width = 610, ReadOnly = true };
            Controls.Add(uuid);
            Controls.Add(new Label { Text = english ? "Important: Include this Windows UUID in your license request email." : "Wichtig: Bei einer Lizenzanfrage diese Windows-UUID per E-Mail mitsenden.", Location = new Point(18, 68), AutoSize = true, ForeColor = Color.DarkOrange });

            Controls.Add(new Label { Text = english ? "Primary key" : "Primärschlüssel", Location = new Point(18, 106), AutoSize = true });
            primary = new TextBox { Location = new Point(18, 127), Width = 610, Height = 57, Multiline = true, ScrollBars = ScrollBars.Vertical };
            Controls.Add(primary);

            Controls.Add(new Label { Text = english ? "Secondary key" : "Sekundärschlüssel", Location = new Point(18, 195), AutoSize = true });
            secondary = new TextBox { Location = new Point(18, 216), Width = 610, Height = 57, Multiline = true, ScrollBars = ScrollBars.Vertical };
            Controls.Add(secondary);

            Button load = new Button { Text = english ? "Load license file …" : "Lizenzdatei laden …", Location = new Point(18, 294), Size = new Size(170, 35) };
            // The anonymous handler runs LoadFile, which may overwrite the key boxes with the
            // file's keys.
            load.Click += delegate { LoadFile(); };
            Controls.Add(load);
            // Because the button's DialogResult is OK, clicking it closes the modal form with OK;
            // no key check happens here.
            Button ok = new Button { Text = english ? "Activate" : "Aktivieren", DialogResult = DialogResult.OK, Location = new Point(448, 294), Size = new Size(85, 35) };
            Controls.Add(ok);
            Button cancel = new Button { Text = english ? "Cancel" : "Abbrechen", DialogResult = DialogResult.Cancel, Location = new Point(543, 294), Size = new Size(85, 35) };
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Lets the user pick a license file and copies its keys into the boxes; keys already in
        /// the boxes stay when the file lacks them.
        /// </summary>
        private void LoadFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = english ? "GhostSplit license (*.gsl;*.txt)|*.gsl;*.txt|All files (*.*)|*.*" : "GhostSplit Lizenz (*.gsl;*.txt)|*.gsl;*.txt|Alle Dateien (*.*)|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // LicenseManager.Load gets the chosen path, and only the PrimaryKey, SecondaryKey
                // and Error of its result are used here.
                LicenseInfo info = LicenseManager.Load(dialog.FileName);
                if (info.PrimaryKey.Length > 0) primary.Text = info.PrimaryKey;
                if (info.SecondaryKey.Length > 0) secondary.Text = info.SecondaryKey;
                // The check is made on the boxes rather than the file, so a file holding only one
                // key still passes if the other box was already filled.
                if (primary.Text.Length == 0 || secondary.Text.Length == 0)
                {
                    // English mode shows a fixed message, while German mode shows the Error text
                    // that Load returned.
                    MessageBox.Show(english ? "The selected license file is invalid or incomplete." : info.Error, english ? "License file" : "Lizenzdatei", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }

    /// <summary>
    /// About dialog showing version, machine UUID, license tier, and actions for a trial request,
    /// payment and update check.
    /// </summary>
    internal sealed class AboutForm : Form
    {
        private const string PaypalDonateUrl = "https://paypal.me/nosekigor/5";

        public AboutForm(bool english, LicenseInfo license)
        {
            Text = english ? "About GhostSplit" : "Über GhostSplit";
            ClientSize = new Size(560, 735);
            MinimumSize = new Size(576, 774);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.0f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            Label title = new Label { Text = "👻 GhostSplit", Font = new Font("Segoe UI", 20, FontStyle.Bold), AutoSize = true, Location = new Point(22, 18) };
            Label version = new Label { Text = "Version 3.6 Beta 2  |  Build 240726.01", Font = new Font("Segoe UI", 10, FontStyle.Bold), AutoSize = true, Location = new Point(27, 62) };
            Label author = new Label { Text = "Software by Brirera Prinebex", AutoSize = true, Location = new Point(27, 92) };
            Label uuidLabel = new Label { Text = "Windows-UUID:", AutoSize = true, Location = new Point(27, 126), Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            TextBox uuid = new TextBox { Text = LicenseManager.GetMachineUuid(), Location = new Point(27, 148), Width = 505, ReadOnly = true };

            // The trial check comes before the Pro check, so a trial license shows as Trial even
            // if its edition is Pro. A null license falls through to Free.
            Label currentLicense = new Label { Text = english ? ("Current license: " + ((license != null && license.IsTrial) ? "Trial License" : (license != null && license.IsPro) ? "Pro License" : "Free License")) : ("Aktuelle Lizenz: " + ((license != null && license.IsTrial) ? "Trial License" : (license != null && license.IsPro) ? "Pro License" : "Free License")), AutoSize = true, Location = new Point(27, 178), Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            GroupBox features = new GroupBox { Text = english ? "Pro version features" : "Funktionen der Pro-Version", Location = new Point(22, 205), Size = new Size(515, 150) };
            Label featureText = new Label
            {
                Text = english
                    ? "• AES-256 encryption with HMAC integrity check\n• Split and restore multiple files and complete folders\n• Experimental FTP and FTPS network access with folder navigation\n• Upload, download and create server folders\n• All Trial features permanently unlocked"
                    : "• AES-256-Verschlüsselung mit HMAC-Integritätsprüfung\n• Mehrere Dateien und komplette Ordner teilen und wiederherstellen\n• Experimenteller FTP- und FTPS-Netzwerkzugriff mit Ordnernavigation\n• Upload, Download und Erstellen von Serverordnern\n• Alle Trial-Funktionen dauerhaft freigeschaltet",
                Location = new Point(18, 25),
                Size = new Size(475, 112)
            };
            features.Controls.Add(featureText);

            GroupBox trial = new GroupBox { Text = english ? "Free 30-Day Trial License" : "Kostenlose 30-Tage-Testlizenz", Location = new Point(22, 365), Size = new Size(515, 145) };
            Label trialText = new Label
            {
                Text = english
                    ? "Test all Pro features free for 30 days. The license is bound to this computer. Your Windows UUID is transmitted automatically."
                    : "Teste alle Pro-Funktionen 30 Tage kostenlos. Die Lizenz wird an diesen Computer gebunden. Deine Windows-UUID wird automatisch übertragen.",
                Location = new Point(18, 25),
                Size = new Size(475, 58)
            };
            Button requestTrial = new Button
            {
                Text = english ? "Request 30-day trial" : "30-Tage-Testlizenz anfordern",
                Location = new Point(235, 94),
                Size = new Size(258, 34),
                Enabled = (license == null || !license.IsValid)
            };
            requestTrial.Click += delegate { RequestTrialLicense(english, requestTrial); };
            trial.Controls.Add(trialText);
            trial.Controls.Add(requestTrial);

            GroupBox pro = new GroupBox { Text = english ? "Get Pro / Support" : "Pro erwerben / Unterstützen", Location = new Point(22, 520), Size = new Size(515, 150) };
            Label proText = new Label
            {
                Text = english
                    ? "For a Pro license, support development with a PayPal payment of at least €5 and then email license@ghostsplit.example. Important: Include your Windows UUID in the email so a personal license can be created for your computer."
                    : "Für eine Pro-Lizenz unterstütze die Entwicklung mit einer PayPal-Zahlung von mindestens 5 € und sende danach eine E-Mail an license@ghostsplit.example. Wichtig: Sende deine Windows-UUID in der E-Mail mit, damit eine persönliche Lizenz für deinen Computer erstellt werden kann.",
                Location = new Point(18, 25),
                Size = new Size(475, 82)
            };
            Button open = new Button { Text = english ? "Open PayPal payment" : "PayPal-Zahlung öffnen", Location = new Point(265, 105), Size = new Size(228, 34) };
            open.Click += delegate
            {
                // Process.Start with a URL hands it to the shell's default handler, and any
                // failure is shown in a message box instead of being thrown.
                try { Process.Start(PaypalDonateUrl); }
                catch (Exception error) { MessageBox.Show(error.Message, "PayPal", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            pro.Controls.Add(proText);
            pro.Controls.Add(open);

            Button update = new Button { Text = english ? "Check for updates" : "Nach Updates suchen", Location = new Point(22, 687), Size = new Size(175, 36) };
            // The update check gets this form as owner, and the false argument comes from the
            // about dialog.
            update.Click += delegate { UpdateManager.CheckForUpdates(this, english, false); };
            Controls.Add(update);
            Button close = new Button { Text = english ? "Close" : "Schließen", DialogResult = DialogResult.OK, Location = new Point(432, 687), Size = new Size(105, 36) };

            Controls.Add(title);
            Controls.Add(version);
            Controls.Add(author);
            Controls.Add(uuidLabel);
            Controls.Add(uuid);
            Controls.Add(currentLicense);
            Controls.Add(features);
            Controls.Add(trial);
            Controls.Add(pro);
            Controls.Add(close);
            // Enter and Escape both go to the Close button, so either key closes the dialog with
            // OK.
            AcceptButton = close;
            CancelButton = close;
        }

        /// <summary>
        /// Asks for a name, posts it with the machine UUID to the trial server on a worker thread,
        /// then validates and stores the returned keys. The button is disabled while the request
        /// runs.
        /// </summary>
        private void RequestTrialLicense(bool english, Button requestButton)
        {
            if (string.IsNullOrWhiteSpace("http://trial.ghostsplit.example:8075/ghostsplit/trial.php") || "http://trial.ghostsplit.example:8075/ghostsplit/trial.php".IndexOf("DEIN-SERVER", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MessageBox.Show(english ? "The trial server URL has not been configured." : "Die URL des Trial-Servers wurde noch nicht eingetragen.", "GhostSplit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A cancelled prompt returns null and a blank name returns whitespace, and both end
            // the request before any network call.
            string name = PromptForTrialName(english);
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            requestButton.Enabled = false;
            requestButton.Text = english ? "Requesting license..." : "Lizenz wird angefordert...";
            BackgroundWorker worker = new BackgroundWorker();
            // Runs on a thread-pool thread, so it touches no controls. An exception from
            // UploadString is caught by the worker and shows up as e.Error in the completion
            // handler.
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    client.Headers.Add("User-Agent", "GhostSplit/3.6 Beta 2");
                    // Each value is percent-escaped, so spaces or ampersands in the name cannot
                    // break the form body.
                    string body = "name=" + Uri.EscapeDataString(name.Trim()) + "&uuid=" + Uri.EscapeDataString(LicenseManager.GetMachineUuid()) + "&clientVersion=" + Uri.EscapeDataString("3.6 Beta 2") + "&build=" + Uri.EscapeDataString("240726.01");
                    e.Result = client.UploadString("http://trial.ghostsplit.example:8075/ghostsplit/trial.php", "POST", body);
                }
            };
            // When the worker was started from the UI thread, this handler runs back on that
            // thread, so it can update the button and show dialogs.
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                requestButton.Enabled = true;
                requestButton.Text = english ? "Request 30-day trial" : "30-Tage-Testlizenz anfordern";
                // e.Error is checked first because reading e.Result after a failed DoWork throws.
                if (e.Error != null)
                {
                    MessageBox.Show((english ? "The trial server could not be reached." : "Der Trial-Server konnte nicht erreicht werden.") + Environment.NewLine + Environment.NewLine + e.Error.Message, "GhostSplit", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                try
                {
                    string response = Convert.ToString(e.Result);
                    // The server replies with Key=Value lines. An Error line wins over any keys in
                    // the same response, and its text becomes the message shown below.
                    string serverError = ReadTrialServerValue(response, "Error");
                    if (!string.IsNullOrWhiteSpace(serverError))
                    {
                        throw new InvalidOperationException(serverError);
                    }
                    string primary = ReadTrialServerValue(response, "PrimaryKey");
                    string secondary = ReadTrialServerValue(response, "SecondaryKey");
                    if (string.IsNullOrWhiteSpace(primary) || string.IsNullOrWhiteSpace(secondary))
                    {
                        throw new InvalidDataException(english ? "The server response is incomplete." : "Die Serverantwort ist unvollständig.");
                    }
                    // The keys are validated locally before being stored, so a response the client
                    // rejects, or one that is not a trial, is never imported.
                    LicenseInfo trial = LicenseManager.LoadKeys(primary, secondary);
                    if (trial == null || !trial.IsValid)
                    {
                        throw new InvalidDataException((english ? "The returned license was rejected." : "Die zurückgegebene Lizenz wurde abgelehnt.") + (trial != null && !string.IsNullOrWhiteSpace(trial.Error) ? Environment.NewLine + Environment.NewLine + trial.Error : ""));
                    }
                    if (!trial.IsTrial)
                    {
                        throw new InvalidDataException(english ? "The server did not return a trial license." : "Der Server hat keine Testlizenz zurückgegeben.");
                    }
                    // Keys are stored only after all checks pass, and the about form then closes
                    // with OK so the caller can reload the license.
                    LicenseManager.ImportKeysToUserStore(primary, secondary);
                    MessageBox.Show(english ? "The 30-day trial license has been activated." : "Die 30-Tage-Testlizenz wurde aktiviert.", "GhostSplit", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception error)
                {
                    MessageBox.Show(error.Message, "GhostSplit", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Builds a small modal prompt and returns the trimmed name, or null when it is cancelled
        /// or closed. Input is limited to 80 characters.
        /// </summary>
        private static string PromptForTrialName(bool english)
        {
            using (Form form = new Form())
            {
                form.Text = english ? "Request trial license" : "Testlizenz anfordern";
                form.ClientSize = new Size(430, 155);
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.Font = new Font("Segoe UI", 9.0f);
                Label label = new Label { Text = english ? "Enter the name for the trial license:" : "Name für die Testlizenz eingeben:", Location = new Point(18, 18), AutoSize = true };
                TextBox input = new TextBox { Location = new Point(18, 44), Width = 390, MaxLength = 80 };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(230, 100), Size = new Size(82, 34) };
                Button cancel = new Button { Text = english ? "Cancel" : "Abbrechen", DialogResult = DialogResult.Cancel, Location = new Point(322, 100), Size = new Size(86, 34) };
                form.Controls.Add(label);
                form.Controls.Add(input);
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Focus is set once the form is shown, because focusing before the window exists
                // has no effect.
                form.Shown += delegate { input.Focus(); };
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }
                return input.Text.Trim();
            }
        }

        /// <summary>
        /// Finds the first line starting with the key and "=", ignoring case, and returns the rest,
        /// trimmed. For example, "PrimaryKey= abc " with key "PrimaryKey" gives "abc". Null, an
        /// empty response or no matching line gives "".
        /// </summary>
        private static string ReadTrialServerValue(string response, string key)
        {
            if (string.IsNullOrEmpty(response))
            {
                return "";
            }
            // Carriage returns are removed first so that CRLF and LF responses split into the same
            // lines.
            string[] lines = response.Replace("\r", "").Split('\n');
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                {
                    // The cut is made at the key length plus one to skip the "=". Later "=" signs
                    // stay in the value, so a key body ending in padding is kept whole.
                    return trimmed.Substring(key.Length + 1).Trim();
                }
            }
            return "";
        }
    }
}
