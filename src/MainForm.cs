/*
 * Builds the main window, which shows the stored license's edition, holder and expiry and has
 * buttons to activate, export or remove a license, open the network dialog and show the about box.
 * The cached license field is filled by ReloadLicense after construction and after each action
 * that can change stored licenses. The label and the network button's enabled state follow
 * whatever that read returns. The english flag is fixed at construction and picks every visible
 * text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GhostSplitAlpha
{
    /// <summary>
    /// Hauptfenster: zeigt die aktuelle Lizenz und öffnet Aktivierung, Export, Netzwerk und Info.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly bool english;
        private readonly Label licenseText;
        private readonly Button network;
        /// <summary>
        /// Last result of ReloadLicense; ExportLicense and the about box use this cached value as
        /// it is.
        /// </summary>
        private LicenseInfo license;

        public MainForm(bool english)
        {
            this.english = english;
            Text = "GhostSplit";
            ClientSize = new Size(420, 330);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.0f);

            Controls.Add(new Label { Text = "👻 GhostSplit", Font = new Font("Segoe UI", 20, FontStyle.Bold), AutoSize = true, Location = new Point(18, 14) });
            licenseText = new Label { Location = new Point(22, 62), Size = new Size(380, 40), Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            Controls.Add(licenseText);

            Button activate = new Button { Text = english ? "Activate license..." : "Lizenz aktivieren...", Location = new Point(22, 110), Size = new Size(376, 32) };
            activate.Click += delegate { ActivateLicense(); };
            Button export = new Button { Text = english ? "Export license..." : "Lizenz exportieren...", Location = new Point(22, 148), Size = new Size(376, 32) };
            export.Click += delegate { ExportLicense(); };
            Button remove = new Button { Text = english ? "Remove license" : "Lizenz entfernen", Location = new Point(22, 186), Size = new Size(376, 32) };
            // Reloads right after removal so the label and network button drop back to whatever is
            // still stored.
            remove.Click += delegate { LicenseManager.RemoveStoredLicenses(); ReloadLicense(); };
            network = new Button { Text = english ? "Network (FTP/FTPS)..." : "Netzwerk (FTP/FTPS)...", Location = new Point(22, 224), Size = new Size(376, 32) };
            network.Click += delegate { using (NetworkForm form = new NetworkForm(english)) form.ShowDialog(this); };
            Button about = new Button { Text = english ? "About GhostSplit..." : "Über GhostSplit...", Location = new Point(22, 262), Size = new Size(376, 32) };
            // ReloadLicense runs after the about box closes, so the label shows what is stored at
            // that point.
            about.Click += delegate { using (AboutForm form = new AboutForm(english, license)) form.ShowDialog(this); ReloadLicense(); };
            Controls.Add(activate); Controls.Add(export); Controls.Add(remove); Controls.Add(network); Controls.Add(about);

            // Deferred to Shown rather than run in the constructor, so this form is already
            // displayed when passed to the update check.
            Shown += delegate { UpdateManager.CheckForUpdates(this, english, true); };
            // Must come after licenseText and network are created, because ReloadLicense writes to
            // both.
            ReloadLicense();
        }

        private void ReloadLicense()
        {
            license = LicenseManager.FindStoredLicense();
            // Trial is checked first, so a license reporting both IsTrial and IsPro is shown as
            // "Trial".
            string edition = license.IsTrial ? "Trial" : license.IsPro ? "Pro" : "Free";
            licenseText.Text = (english ? "License: " : "Lizenz: ") + edition;
            if (license.IsValid) licenseText.Text += " – " + license.Name + (english ? ", valid until " : ", gültig bis ") + license.ValidUntil;
            // Any license with IsPro enables the network dialog, including one that is also a
            // trial.
            network.Enabled = license.IsPro;
        }

        private void ActivateLicense()
        {
            using (LicenseActivationForm form = new LicenseActivationForm(english))
            {
                // Cancelling returns before ReloadLicense, since nothing was imported.
                if (form.ShowDialog(this) != DialogResult.OK) return;
                // On failure the error message is shown, and ReloadLicense still runs afterwards.
                try { LicenseManager.ImportKeysToUserStore(form.PrimaryKey, form.SecondaryKey); }
                catch (Exception error) { MessageBox.Show(error.Message, "GhostSplit", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
            ReloadLicense();
        }

        private void ExportLicense()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = english ? "GhostSplit license (*.gsl)|*.gsl" : "GhostSplit Lizenz (*.gsl)|*.gsl" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Exports the cached license from the last reload, not a fresh read.
                try { LicenseManager.ExportLicense(license, dialog.FileName); }
                catch (Exception error) { MessageBox.Show(error.Message, "GhostSplit", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
