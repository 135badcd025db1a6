/*
 * Exercises LicenseManager, LicenseInfo and the licence windows through xUnit. Each test instance
 * first points the licence store at a fresh folder shared by the whole process, so the files these
 * tests write and the removals they trigger stay inside it. Some tests build real forms on the
 * shared UI thread through Ui.Invoke or Ui.Run. Others call LicenseManager's static load, export,
 * key-splitting and UUID methods directly and check the returned LicenseInfo fields and error
 * texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace GhostSplitAlpha.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// xUnit builds one instance per test, so Isolate runs before every test; it returns the
        /// store directory, which some tests list or write into.
        /// </summary>
        private readonly string store = Store.Isolate();

        [Fact]
        public void Main_window_shows_the_free_licence_and_keeps_network_behind_the_pro_gate()
        {
            // Clears any store files that earlier tests left, so the main window starts without a
            // licence and must show the Free edition.
            LicenseManager.RemoveStoredLicenses();
            Ui.Invoke(delegate
            {
                // The form is built and disposed on the UI thread and never shown; only its
                // control tree is searched.
                using (MainForm main = new MainForm(false))
                {
                    Assert.Contains(Ui.Find<Label>(main), l => l.Text == "Lizenz: Free");
                    // Single also requires that exactly one button carries this text; without a
                    // Pro licence it must be disabled.
                    Assert.False(Ui.Find<Button>(main).Single(b => b.Text == "Netzwerk (FTP/FTPS)...").Enabled);
                }
            });
        }

        [Fact]
        public void Activation_dialog_and_about_page_show_this_machines_uuid()
        {
            string uuid = LicenseManager.GetMachineUuid();
            Guid parsed;
            Assert.True(Guid.TryParse(uuid, out parsed), uuid);
            // Checks the canonical form, Guid's D format (8-4-4-4-12 hex groups) in upper case, so
            // a raw id without dashes or in lower case must come back reformatted.
            Assert.Equal(parsed.ToString("D").ToUpperInvariant(), uuid);
            Ui.Invoke(delegate
            {
                using (Form activation = new LicenseActivationForm(true))
                using (Form about = new AboutForm(true, new LicenseInfo()))
                {
                    // Both windows must show this same UUID, each in a read-only text box.
                    Assert.Contains(Ui.Find<TextBox>(activation), t => t.ReadOnly && t.Text == uuid);
                    Assert.Contains(Ui.Find<TextBox>(about), t => t.ReadOnly && t.Text == uuid);
                }
            });
        }

        /// <summary>
        /// Each row pairs the typed keys with the single message box expected: mismatched prefixed
        /// keys, and two empty fields.
        /// </summary>
        [Theory]
        [InlineData("GS-P1-abc", "GS-S1-def", "Primär- und Sekundärschlüssel passen nicht zusammen")]
        [InlineData("", "", "Primär- oder Sekundärschlüssel fehlt")]
        public void Activation_from_the_main_window_shows_the_refusal(string primary, string secondary, string refusal)
        {
            var messages = Ui.Run("Activate license...", form =>
            {
                if (form is LicenseActivationForm)
                {
                    // The two multiline boxes are taken in control-tree order as primary, then
                    // secondary; another multiline box or a reordered layout would shift these
                    // indices.
                    TextBox[] keys = Ui.Find<TextBox>(form).Where(t => t.Multiline).ToArray();
                    keys[0].Text = primary;
                    keys[1].Text = secondary;
                    Ui.Click(form, "Activate");
                    // Returning false keeps Ui.Run going, so the refusal box that the click opens
                    // is handed in next and closed with OK, which ends the run.
                    return false;
                }
                return Ui.Click(form, "OK");
            });
            // Exactly one message must appear, and the store folder must stay empty, so a refused
            // activation leaves no licence file behind.
            Assert.Equal(new[] { refusal }, messages);
            Assert.Empty(Directory.GetFiles(store));
        }

        [Fact]
        public void Two_keys_joined_on_one_line_are_split_by_their_prefixes()
        {
            // The same joined string goes in as both arguments; the expected keys show the split
            // happens where the second prefix begins, and the pair still fails validation.
            LicenseInfo info = LicenseManager.LoadKeys("GS-P1-abcGS-S1-def", "GS-P1-abcGS-S1-def");
            Assert.Equal("GS-P1-abc", info.PrimaryKey);
            Assert.Equal("GS-S1-def", info.SecondaryKey);
            Assert.False(info.IsValid);
        }

        [Fact]
        public void Load_decodes_a_store_file_and_refuses_a_file_without_keys()
        {
            string stored = Path.Combine(store, "state_TEST.dat");
            // Writes a store file by hand: a header line, then the key lines encoded as Base64 of
            // their UTF-8 bytes.
            File.WriteAllText(stored, "GSL5\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes("PrimaryKey=GS-P1-abc\nSecondaryKey=GS-S1-def\n")));
            LicenseInfo info = LicenseManager.Load(stored);
            Assert.Equal("GS-P1-abc", info.PrimaryKey);
            Assert.Equal("GS-S1-def", info.SecondaryKey);
            // Decoding succeeds but validation fails, so Load returns the keys together with the
            // mismatch error rather than throwing.
            Assert.Equal("Primär- und Sekundärschlüssel passen nicht zusammen", info.Error);

            string plain = Path.Combine(store, "notes.txt");
            // A text file with no key lines must be reported as not being a key licence.
            File.WriteAllText(plain, "GhostSplit 3.5 Lizenz\nName=Erika\n");
            Assert.Equal("Keine GhostSplit-Schlüssellizenz erkannt", LicenseManager.Load(plain).Error);
            File.Delete(stored);
            File.Delete(plain);
        }

        [Fact]
        public void Export_refuses_an_invalid_licence_and_writes_keys_that_load_reads_back()
        {
            string target = Path.Combine(Path.GetTempPath(), "GhostSplit.Tests.export.gsl");
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => LicenseManager.ExportLicense(new LicenseInfo(), target));
            Assert.Equal("Keine gültige Lizenz vorhanden.", refused.Message);

            // IsValid is set by hand because no real key pair is available; only the keys are
            // compared after reading back, not validity.
            LicenseManager.ExportLicense(new LicenseInfo { IsValid = true, PrimaryKey = "GS-P1-abc", SecondaryKey = "GS-S1-def" }, target);
            LicenseInfo loaded = LicenseManager.Load(target);
            Assert.Equal("GS-P1-abc", loaded.PrimaryKey);
            Assert.Equal("GS-S1-def", loaded.SecondaryKey);
            File.Delete(target);
        }

        [Fact]
        public void Stored_licences_are_skipped_when_invalid_and_remove_deletes_only_store_files()
        {
            // Three store files with different header lines, plus one file under another name that
            // holds key lines as plain text.
            File.WriteAllText(Path.Combine(store, "state_5.dat"), "GSL5\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes("PrimaryKey=GS-P1-abc\nSecondaryKey=GS-S1-def\n")));
            File.WriteAllText(Path.Combine(store, "state_4.dat"), "GSL4\nUHJpbWFyeUtleT0=");
            File.WriteAllText(Path.Combine(store, "state_3.dat"), "GSL3\nold");
            File.WriteAllText(Path.Combine(store, "notes.txt"), "PrimaryKey=GS-P1-abc\nSecondaryKey=GS-S1-def\n");

            // None of these yields a valid licence, so the search must fall back to the Free
            // edition.
            LicenseInfo found = LicenseManager.FindStoredLicense();
            Assert.False(found.IsValid);
            Assert.Equal("Free", found.Edition);

            LicenseManager.RemoveStoredLicenses();
            // Every state_*.dat file must be gone while notes.txt stays, even though it holds key
            // lines.
            Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(store).Select(Path.GetFileName));
            File.Delete(Path.Combine(store, "notes.txt"));
        }

        [Fact]
        public void Pro_and_its_features_need_a_valid_pro_licence()
        {
            // Features mixes ';' and ',' separators with spaces, and lookup ignores case: "ftp"
            // matches "FTP".
            LicenseInfo pro = new LicenseInfo { IsValid = true, Edition = "pro", Features = "FTP; AES ,Split" };
            Assert.True(pro.IsPro);
            Assert.True(pro.HasFeature("ftp"));
            Assert.True(pro.HasFeature("Split"));
            Assert.False(pro.HasFeature("Cloud"));

            // Features count only on a valid licence, and IsPro needs the Pro edition, compared
            // ignoring case since "pro" passed above.
            Assert.False(new LicenseInfo { IsValid = false, Edition = "Pro", Features = "FTP" }.HasFeature("FTP"));
            Assert.False(new LicenseInfo { IsValid = true, Edition = "Standard", Features = "FTP" }.IsPro);
        }

        /// <summary>
        /// Braces, parentheses, outer spaces and a UUID= prefix are stripped, and a bare 32-digit
        /// value is regrouped 8-4-4-4-12 and upper-cased; text that is not a GUID only loses its
        /// spaces and is upper-cased.
        /// </summary>
        [Theory]
        [InlineData("{4c4c4544-0042-3510-8052-b4c04f4a4d32}", "4C4C4544-0042-3510-8052-B4C04F4A4D32")]
        [InlineData("UUID=4c4c4544004235108052b4c04f4a4d32", "4C4C4544-0042-3510-8052-B4C04F4A4D32")]
        [InlineData(" (4C4C4544-0042-3510-8052-B4C04F4A4D32) ", "4C4C4544-0042-3510-8052-B4C04F4A4D32")]
        [InlineData("not a guid", "NOTAGUID")]
        public void NormalizeUuid_accepts_the_forms_a_uuid_is_pasted_in(string pasted, string normalized)
        {
            Assert.Equal(normalized, LicenseManager.NormalizeUuid(pasted));
        }
    }
}
