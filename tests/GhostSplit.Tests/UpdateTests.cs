/*
 * Tests the About page's update check and trial request against a Python stub server that
 * GhostSplit reaches as its HTTP proxy. A self-signed certificate for updates.example is made once
 * per process and trusted in a user store private to this run. Each test instance starts its own
 * server over a fresh served folder and points the default web proxy at it. The tests then write
 * an update manifest, drive the main window through Ui.Run, and compare the message texts, the
 * downloaded file and the update script.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace GhostSplitAlpha.Tests
{
    // The About page's update check and trial request, against stubs/ghostsplit_server.py as GhostSplit's proxy.
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Static, so the certificate is made and trusted once, before the first instance starts a
        /// server with it; XDG_CONFIG_HOME stays set for the rest of the process.
        /// </summary>
        private static readonly string Certificate = TrustCertificate();
        private readonly string served = Path.Combine(Path.GetTempPath(), "GhostSplit.Tests.served." + Guid.NewGuid().ToString("N"));
        private readonly StubServer server;

        public UpdateTests()
        {
            // Keeps licence files from the update and trial flows out of the real store.
            Store.Isolate();
            Directory.CreateDirectory(Path.Combine(served, "ghostsplit"));
            // The script gets the served folder, its port and the certificate file, in that order.
            server = new StubServer("ghostsplit_server.py", served, "{port}", Certificate);
            // From here on, every WebRequest without its own proxy goes through the stub; tests
            // run one at a time, so this process-wide setting never overlaps another test.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", server.Port);
        }

        public void Dispose()
        {
            // Stops the server before its folder is deleted; StubServer.Dispose checks HasExited,
            // so a second call after a test stopped the server itself does not try to kill it
            // again.
            server.Dispose();
            Directory.Delete(served, true);
        }

        // The update server's certificate, made for updates.example and trusted the way a user trusts it: cert-sync --user,
        // into a store of this run's own (Mono takes the user's store from XDG_CONFIG_HOME).
        private static string TrustCertificate()
        {
            string folder = Path.Combine(Path.GetTempPath(), "GhostSplit.Tests.tls." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            // Key and certificate go into one PEM file; with && cert-sync runs only if openssl
            // succeeded, so a failure of either shows as a non-zero exit code.
            using (Process process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=updates.example"
                + " -addext subjectAltName=DNS:updates.example -keyout updates.pem -out updates.pem 2>/dev/null && cert-sync --user updates.pem >/dev/null\"")
                { WorkingDirectory = folder, UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            return Path.Combine(folder, "updates.pem");
        }

        // Without an entry, the main window's silent check at start is the one that answers.
        private string[] CheckForUpdates(string manifest, string entry)
        {
            // The manifest is served as ghostsplit/update.txt and replaced for each call.
            File.WriteAllText(Path.Combine(served, "ghostsplit", "update.txt"), manifest);
            return Ui.Run(entry, form =>
            {
                // Returns true, ending the run, only if the About page has no such button;
                // otherwise the result box comes next.
                if (form is AboutForm) return !Ui.Click(form, "Check for updates");
                if (!Ui.IsMessageBox(form)) return false;
                // Yes starts the download and keeps the run going; a box without Yes is closed
                // with OK, which ends the run.
                return !Ui.Click(form, "Yes") && Ui.Click(form, "OK");
            }).ToArray();
        }

        [Fact]
        public void A_newer_version_is_downloaded_verified_and_its_update_script_written()
        {
            // The content is arbitrary; only its hash and an exact copy are checked.
            byte[] download = { 77, 90, 1, 2, 3 };
            File.WriteAllBytes(Path.Combine(served, "ghostsplit", "GhostSplit_new.exe"), download);
            string sha;
            // BitConverter gives upper-case hex pairs joined by dashes, so the manifest's Sha256
            // has to be accepted in that form.
            using (SHA256 hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(download));
            // Deleted first, so a script left by an earlier run cannot satisfy the asserts.
            string script = Path.Combine(Path.GetTempPath(), "GhostSplit_Update", "GhostSplit_Update.cmd");
            File.Delete(script);

            // Notes holds a literal backslash and n, which the prompt must turn into a line break;
            // with no entry button, the silent check at start shows the prompt.
            string[] messages = CheckForUpdates("VersionNumber=37\nVersion=3.7\nChannel=Stable\nNotes=Faster\\nSafer\nSha256=" + sha +
                "\nDownloadUrl=https://updates.example:8075/ghostsplit/GhostSplit_new.exe\n", null);

            // Two boxes are expected: the update prompt, answered with Yes, and then the restart
            // notice.
            Assert.Equal(2, messages.Length);
            Assert.Contains("Available: 3.7", messages[0]);
            Assert.Contains("Faster" + Environment.NewLine + "Safer", messages[0]);
            Assert.Equal("The update has been downloaded. GhostSplit will now restart.", messages[1]);
            Assert.Equal(download, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(script), "GhostSplit_new.exe")));
            Assert.Contains("GhostSplit_new.exe", File.ReadAllText(script));
            // As the console reads it: in its OEM code page, without byte order mark, the paths unquoted as they are escaped.
            Assert.StartsWith("@echo off\r\nsetlocal\r\nset OLD=", Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage).GetString(File.ReadAllBytes(script)));
        }

        /// <summary>
        /// Rows cover an equal version, a channel without an update, a missing VersionNumber, and a
        /// missing or wrong checksum; the last two point DownloadUrl at the manifest itself and
        /// rely on the silent check at start.
        /// </summary>
        [Theory]
        [InlineData("VersionNumber=36\nVersion=3.6", "About GhostSplit...", "GhostSplit is up to date.")]
        [InlineData("VersionNumber=37\nChannel=Nightly", "About GhostSplit...", "No update is available for this update channel.")]
        [InlineData("Version=3.7\nChannel=Beta", "About GhostSplit...", "VersionNumber fehlt oder ist ungültig.")]
        [InlineData("VersionNumber=37\nDownloadUrl=https://updates.example:8075/ghostsplit/update.txt", null, "The update file contains no SHA-256 checksum.")]
        [InlineData("VersionNumber=37\nSha256=00ff\nDownloadUrl=https://updates.example:8075/ghostsplit/update.txt", null, "The SHA-256 checksum does not match.")]
        public void An_update_that_is_not_newer_or_not_for_this_channel_or_not_intact_is_refused(string manifest, string entry, string refusal)
        {
            // Only the last box is compared, and EndsWith lets it carry a leading text.
            Assert.EndsWith(refusal, CheckForUpdates(manifest, entry).Last());
        }

        [Fact]
        public void The_manual_check_says_when_the_update_server_cannot_be_reached()
        {
            // With the server stopped, the proxy port is closed, so the check cannot connect.
            server.Dispose();
            // Single requires the failure box to be the only message.
            Assert.StartsWith("The update server could not be reached.", CheckForUpdates("VersionNumber=37", "About GhostSplit...").Single());
        }

        [Fact]
        public void A_trial_request_sends_name_and_uuid_and_shows_the_servers_refusal()
        {
            string[] messages = Ui.Run("About GhostSplit...", form =>
            {
                // After the trial button, the name dialog comes next; its only text box gets a
                // name before OK is clicked.
                if (form is AboutForm) return !Ui.Click(form, "Request 30-day trial");
                if (Ui.IsMessageBox(form)) return Ui.Click(form, "OK");
                Ui.Find<TextBox>(form).Single().Text = "Erika Muster";
                return !Ui.Click(form, "OK");
            }).ToArray();

            // The stub's refusal must repeat both the typed name and this machine's UUID.
            Assert.Contains("Erika Muster", messages.Single());
            Assert.Contains(LicenseManager.GetMachineUuid(), messages.Single());
        }

        /// <summary>
        /// Keys are matched case-sensitively and spaces around '=' are not trimmed, so "primarykey
        /// = " gives an empty string; a missing key, even in an empty reply, also gives an empty
        /// string rather than null, and CRLF line ends are handled.
        /// </summary>
        [Theory]
        [InlineData("Error=Name fehlt\n", "Error", "Name fehlt")]
        [InlineData("OK\r\nprimarykey = GS-P1-abc\r\nSecondaryKey=GS-S1-def", "PrimaryKey", "")]
        [InlineData("OK\r\nPrimaryKey=GS-P1-abc\r\nSecondaryKey=GS-S1-def", "PrimaryKey", "GS-P1-abc")]
        [InlineData("", "Error", "")]
        public void The_trial_reply_is_read_line_by_line(string reply, string key, string value)
        {
            // The method is private and static, so it is reached by reflection and invoked without
            // an instance.
            MethodInfo read = typeof(AboutForm).GetMethod("ReadTrialServerValue", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(value, read.Invoke(null, new object[] { reply, key }));
        }
    }
}
