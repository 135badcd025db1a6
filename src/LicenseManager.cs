/*
 * Validates signed two-part license keys against this machine and stores one accepted license per
 * user in a local application-data folder. The primary key carries a Base64Url key=value payload,
 * and the secondary key carries an RSA SHA-256 signature over it. LoadKeys checks the signature,
 * then ParseAndValidate checks the machine UUID, the expiry and the required fields.
 * ImportKeysToUserStore replaces the recognized stored license files with one header-tagged Base64
 * file, and Load and FindStoredLicense read such files back and add a trial-window check. A
 * per-user registry value records trial activation so that a second trial import is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GhostSplitAlpha
{
    internal static class LicenseManager
    {
        /// <summary>
        /// Load and RemoveStoredLicenses match this header with an ordinal StartsWith, so the
        /// trailing newline is part of the match and the Base64 body begins right after it.
        /// </summary>
        private const string StoredHeader = "GSL5\n";
        /// <summary>
        /// Key under HKEY_CURRENT_USER whose value, named below, TrialWasUsed treats as proof of an
        /// earlier trial; MarkTrialUsed writes it.
        /// </summary>
        private const string TrialRegistryPath = @"Software\ValvaDor\RuntimeCache";
        private const string TrialRegistryValue = "InitStamp";
        /// <summary>
        /// Public RSA key in .NET XML form, used only to verify the secondary key's signature; with
        /// no private key here, this class can check keys but not create them.
        /// </summary>
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>vNf7Z0IVACeBAC2TxE/qJMXhOHqdlAHlYlSYlWhaJuXDZqvTiqYNMdKBmk28Bwh02jHCds1uZTBjV490JypJ37Uml+LJw1sdtTwHrHZBhqXG7AtCmT5+hlMCsKgFoKtb7V8PuJfHtHKSKS1Jtm2SJl0ZQ90bV03ACkI2fAbHMjQ8uHbWDplfmqIxWfWtgv4s/sx0jzh3i7QicAQd5zMZGOvPEp18y5LlUJkWEMSb1yueuK7miiG6vJ/T0+URZ9Yu6zSQzfYKWQcubBiFcZdUowftL9pFwPZ1Yeb/NDF/sm3+ZCdhI+DHtlJ38U6KkT7bqSG7jV+EHQcqoc87bl8epQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The folder is not created here, so readers check Directory.Exists and the importer calls
        /// CreateDirectory.
        /// </summary>
        public static string GetStoreDirectory()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GhostSplit");
            return dir;
        }

        /// <summary>
        /// Returns the first file that Load reports valid, or an empty LicenseInfo with IsValid
        /// false if the folder is missing, holds none, or cannot be listed. Load catches its own
        /// errors, so one bad file does not stop the scan; the GetFiles order decides which file
        /// wins when several are valid.
        /// </summary>
        public static LicenseInfo FindStoredLicense()
        {
            string dir = GetStoreDirectory();
            if (!Directory.Exists(dir)) return new LicenseInfo();

            try
            {
                foreach (string file in Directory.GetFiles(dir))
                {

                    LicenseInfo candidate = Load(file);
                    if (candidate.IsValid) return candidate;
                }
            }
            catch
            {
            }

            return new LicenseInfo();
        }

        /// <summary>
        /// Never throws: every failure is reported through Error, with IsValid left false.
        /// </summary>
        public static LicenseInfo LoadKeys(string primaryKey, string secondaryKey)
        {
            LicenseInfo result = new LicenseInfo();

            try
            {
                // Joining both inputs lets a whole pasted license text in either box supply both
                // keys; a "PrimaryKey=" or "SecondaryKey=" line in either input overrides the
                // argument for that key.
                string keyBlob = (primaryKey ?? "") + "\n" + (secondaryKey ?? "");
                string embeddedPrimary = FindValueFlexible(keyBlob, "PrimaryKey");
                string embeddedSecondary = FindValueFlexible(keyBlob, "SecondaryKey");
                if (embeddedPrimary.Length > 0) primaryKey = embeddedPrimary;
                if (embeddedSecondary.Length > 0) secondaryKey = embeddedSecondary;

                // NormalizeKey returns either "" or text that starts with the exact 6-character
                // prefix, which is what lets Substring(6) below skip the prefix safely.
                result.PrimaryKey = NormalizeKey(primaryKey, "GS-P1-");
                result.SecondaryKey = NormalizeKey(secondaryKey, "GS-S1-");

                if (result.PrimaryKey.Length == 0 || result.SecondaryKey.Length == 0)
                {
                    result.Error = "Primär- oder Sekundärschlüssel fehlt";
                    return result;
                }

                byte[] payloadBytes = FromBase64Url(result.PrimaryKey.Substring(6));
                byte[] signatureBytes = FromBase64Url(result.SecondaryKey.Substring(6));

                bool valid;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key out of the Windows key container store.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKeyXml);
                    // PKCS#1 v1.5 verification with SHA-256 over the decoded payload. A primary
                    // key paired with a signature from another pair yields false and the "keys do
                    // not match" error.
                    valid = rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signatureBytes);
                }

                if (!valid)
                {
                    result.Error = "Primär- und Sekundärschlüssel passen nicht zusammen";
                    return result;
                }

                string payload = Encoding.UTF8.GetString(payloadBytes);
                // Only the signed bytes are parsed, so every field that ParseAndValidate reads
                // comes from the signed payload.
                ParseAndValidate(result, payload);
                return result;
            }
            catch (Exception exception)
            {
                result.Error = "Lizenzschlüssel ungültig: " + exception.Message;
                return result;
            }
        }

        /// <summary>
        /// The step order matters. Keys are validated first, and a repeated trial is refused before
        /// RemoveStoredLicenses runs, so a rejected import leaves the existing license on disk. The
        /// new file is written before trial use is recorded. Returns the new file's path.
        /// </summary>
        public static string ImportKeysToUserStore(string primaryKey, string secondaryKey)
        {
            LicenseInfo info = LoadKeys(primaryKey, secondaryKey);
            if (!info.IsValid) throw new InvalidOperationException(info.Error);

            string dir = GetStoreDirectory();
            Directory.CreateDirectory(dir);

            if (info.IsTrial && TrialWasUsed())
                throw new InvalidOperationException("Die 30-Tage-Trial wurde auf diesem Windows-System bereits aktiviert.");

            RemoveStoredLicenses();

            // The name is "state_", then eight uppercase hex digits from a fresh GUID, then
            // ".dat"; Load recognizes the file by its header, not its name.
            string target = Path.Combine(dir, "state_" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant() + ".dat");
            string payload = "PrimaryKey=" + info.PrimaryKey + "\nSecondaryKey=" + info.SecondaryKey + "\n";

            if (info.IsTrial)
            {
                DateTime start = DateTime.Today;
                // AddDays(29) counts the start day as day one: a trial started on day 1 ends on
                // day 30, and Load rejects it only once Today is past that end date.
                DateTime end = start.AddDays(29);
                payload += "TrialStart=" + start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\n";
                payload += "TrialEnd=" + end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\n";
            }

            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
            File.WriteAllText(target, StoredHeader + encoded, Encoding.UTF8);

            try
            {
                // Best effort only; a failure to set Hidden and System is ignored because the file
                // is already written.
                File.SetAttributes(target, File.GetAttributes(target) | FileAttributes.Hidden | FileAttributes.System);
            }
            catch
            {
            }

            // Runs only after the file exists, so a registry error here propagates even though the
            // license file has already been written.
            if (info.IsTrial) MarkTrialUsed(info.LicenseId, DateTime.Today);
            return target;
        }


        /// <summary>
        /// Accepts any file that Load accepts, such as an export or another stored file. Only the
        /// two keys are carried over, so trial dates are recomputed from today and TrialWasUsed is
        /// checked again.
        /// </summary>
        public static string ImportToUserStore(string sourcePath)
        {
            LicenseInfo info = Load(sourcePath);
            if (!info.IsValid) throw new InvalidOperationException(info.Error);
            return ImportKeysToUserStore(info.PrimaryKey, info.SecondaryKey);
        }

        /// <summary>
        /// The title line has no '=', so FindValue skips it, and Load reads this plain format
        /// without Base64 decoding.
        /// </summary>
        public static void ExportLicense(LicenseInfo info, string targetPath)
        {
            if (info == null || !info.IsValid) throw new InvalidOperationException("Keine gültige Lizenz vorhanden.");
            File.WriteAllText(targetPath,
                "GhostSplit 3.5 Lizenz\nPrimaryKey=" + info.PrimaryKey + "\nSecondaryKey=" + info.SecondaryKey + "\n",
                new UTF8Encoding(false));
        }

        public static void RemoveStoredLicenses()
        {
            string dir = GetStoreDirectory();
            if (!Directory.Exists(dir)) return;

            foreach (string file in Directory.GetFiles(dir))
            {
                try
                {
                    string text = File.ReadAllText(file, Encoding.UTF8);
                    // Only files that start with one of these three headers are deleted, and other
                    // files in the folder are kept; per-file errors are swallowed.
                    if (text.StartsWith(StoredHeader, StringComparison.Ordinal) || text.StartsWith("GSL4\n", StringComparison.Ordinal) || text.StartsWith("GSL3\n", StringComparison.Ordinal))
                    {
                        // Clears the Hidden and System attributes that import sets before
                        // deleting.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Never throws. For a missing path or file, Error stays as the new LicenseInfo has it;
        /// unreadable or invalid content gets a message.
        /// </summary>
        public static LicenseInfo Load(string path)
        {
            LicenseInfo result = new LicenseInfo();
            result.SourcePath = path ?? "";

            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return result;

                string text = File.ReadAllText(path, Encoding.UTF8);
                // Header-tagged files hold Base64 after the first newline; any other file is read
                // as plain key=value text.
                if (text.StartsWith(StoredHeader, StringComparison.Ordinal) || text.StartsWith("GSL4\n", StringComparison.Ordinal))
                {
                    int split = text.IndexOf('\n') + 1;
                    text = Encoding.UTF8.GetString(Convert.FromBase64String(text.Substring(split).Trim()));
                }

                string primary = FindValue(text, "PrimaryKey");
                string secondary = FindValue(text, "SecondaryKey");
                if (primary.Length == 0 || secondary.Length == 0)
                {
                    result.Error = "Keine GhostSplit-Schlüssellizenz erkannt";
                    return result;
                }

                // LoadKeys returns a new object, so SourcePath must be set again.
                result = LoadKeys(primary, secondary);
                result.SourcePath = path;

                // Trial dates come from the stored file, not the signed payload. A trial license
                // is therefore valid only when read from a file written by ImportKeysToUserStore,
                // with both dates parsing as yyyy-MM-dd.
                if (result.IsValid && result.IsTrial)
                {
                    DateTime start;
                    DateTime end;
                    if (!DateTime.TryParseExact(FindValue(text, "TrialStart"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start) ||
                        !DateTime.TryParseExact(FindValue(text, "TrialEnd"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out end))
                    {
                        result.IsValid = false;
                        result.Error = "Trial-Aktivierungsdaten fehlen";
                        return result;
                    }

                    result.TrialStart = start;
                    result.TrialEnd = end;
                    // Replaces the TRIAL30 marker with the concrete end date.
                    result.ValidUntil = end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (DateTime.Today > end)
                    {
                        result.IsValid = false;
                        result.Error = "Die 30-Tage-Trial ist abgelaufen";
                    }
                }

                return result;
            }
            catch (Exception exception)
            {
                result.Error = "Lizenz konnte nicht gelesen werden: " + exception.Message;
                return result;
            }
        }

        /// <summary>
        /// Builds a case-insensitive dictionary, then checks the machine UUID, the expiry, and then
        /// Name and LicenseId, in that order. The first failure sets Error and returns with IsValid
        /// false; on success Error holds a status text.
        /// </summary>
        private static void ParseAndValidate(LicenseInfo result, string payload)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in payload.Replace("\r", "").Split('\n'))
            {
                int split = rawLine.IndexOf('=');
                // Lines with no '=', or that start with it, are skipped. A repeated key keeps its
                // last value, whereas FindValueFlexible returns the first match.
                if (split > 0) values[rawLine.Substring(0, split).Trim()] = rawLine.Substring(split + 1).Trim();
            }

            result.Name = Get(values, "Name");
            result.Edition = Get(values, "Edition");
            result.LicenseId = Get(values, "LicenseId");
            result.MachineUuid = NormalizeUuid(Get(values, "MachineUuid"));
            result.ValidUntil = Get(values, "ValidUntil");
            result.Features = Get(values, "Features");

            string currentMachineUuid = GetMachineUuid();
            // Both sides pass through NormalizeUuid, so braces, letter case or a "UUID=" label in
            // the licensed value do not cause a mismatch.
            if (!string.Equals(result.MachineUuid, currentMachineUuid, StringComparison.OrdinalIgnoreCase))
            {
                result.Error = "Windows-UUID stimmt nicht überein.\n\nLizenz: " + result.MachineUuid + "\nDieser PC: " + currentMachineUuid;
                return;
            }

            // ValidUntil is TRIAL30, Lifetime (no expiry) or a yyyy-MM-dd date; anything else is
            // rejected as an invalid date.
            if (string.Equals(result.ValidUntil, "TRIAL30", StringComparison.OrdinalIgnoreCase))
            {
                result.IsTrial = true;
            }
            else if (!string.Equals(result.ValidUntil, "Lifetime", StringComparison.OrdinalIgnoreCase))
            {
                DateTime expires;
                if (!DateTime.TryParseExact(result.ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expires))
                {
                    result.Error = "Ungültiges Ablaufdatum";
                    return;
                }

                // Expiry is inclusive, so a license dated today still passes.
                if (DateTime.Today > expires)
                {
                    result.Error = "Lizenz ist am " + expires.ToString("dd.MM.yyyy") + " abgelaufen";
                    return;
                }
            }

            if (result.Name.Length == 0 || result.LicenseId.Length == 0)
            {
                result.Error = "Lizenzdaten unvollständig";
                return;
            }

            result.IsValid = true;
            result.Error = "Lizenz gültig";
        }

        /// <summary>
        /// Checks only that the value exists, not what it holds; any registry error counts as not
        /// used.
        /// </summary>
        public static bool TrialWasUsed()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TrialRegistryPath))
                {
                    return key != null && key.GetValue(TrialRegistryValue) != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// CreateSubKey opens the key if it already exists, so a later call overwrites the stored
        /// "date|id" value.
        /// </summary>
        private static void MarkTrialUsed(string licenseId, DateTime start)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TrialRegistryPath))
            {
                key.SetValue(TrialRegistryValue, start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + licenseId, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Returns the first non-empty normalized UUID from WMI; on an error or an empty result it
        /// returns a fixed placeholder.
        /// </summary>
        public static string GetMachineUuid()
        {
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (System.Management.ManagementObject item in searcher.Get())
                    {
                        if (item["UUID"] != null)
                        {
                            string normalized = NormalizeUuid(item["UUID"].ToString());
                            if (normalized.Length > 0) return normalized;
                        }
                    }
                }
            }
            catch
            {
            }

            return "UNBEKANNT";
        }

        /// <summary>
        /// Keeps the text after the last '=' and strips surrounding brackets. A lowercase braced
        /// GUID after "uuid=" comes out as the bare 36-character uppercase hyphenated form. Input
        /// that is not a GUID is uppercased with its spaces removed, and null gives "".
        /// </summary>
        public static string NormalizeUuid(string value)
        {
            string text = (value ?? "").Trim();
            int lastEquals = text.LastIndexOf('=');
            if (lastEquals >= 0) text = text.Substring(lastEquals + 1).Trim();
            text = text.Trim(new char[] { '{', '}', '[', ']', '(', ')' }).Trim();

            Guid parsed;
            if (Guid.TryParse(text, out parsed)) return parsed.ToString("D").ToUpperInvariant();
            return text.Replace(" ", "").ToUpperInvariant();
        }

        /// <summary>
        /// Example with prefix "GS-P1-": "PrimaryKey = GS-P1-abc GS-S1-def" becomes " GS-P1-abc
        /// GS-S1-def" after the label is cut, then "GS-P1-abcGS-S1-def" without whitespace. The
        /// next "GS-" is found at index 9, which leaves "GS-P1-abc". Input without the prefix
        /// returns "".
        /// </summary>
        private static string NormalizeKey(string key, string prefix)
        {
            string text = key ?? "";

            // Remove common copy/paste artefacts before the real token starts.
            text = text.Replace("\uFEFF", "").Replace("\u200B", "").Replace("\u00A0", " ");

            int equalsPosition = text.IndexOf('=');
            // The text before '=' is cut only when it contains "Key", so input with no such label
            // is left alone.
            if (equalsPosition >= 0 && text.Substring(0, equalsPosition).IndexOf("Key", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                text = text.Substring(equalsPosition + 1);
            }

            // Drop all whitespace, including line breaks inside the key.
            StringBuilder withoutWhitespace = new StringBuilder();
            foreach (char c in text)
            {
                if (!char.IsWhiteSpace(c)) withoutWhitespace.Append(c);
            }
            text = withoutWhitespace.ToString().Trim();

            int prefixPosition = text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (prefixPosition < 0) return "";
            text = text.Substring(prefixPosition);

            // If the two keys were accidentally joined on the same line, keep
            // only the block that belongs to the requested prefix.
            int nextPrefixPosition = text.IndexOf("GS-", prefix.Length, StringComparison.OrdinalIgnoreCase);
            if (nextPrefixPosition > 0) text = text.Substring(0, nextPrefixPosition);

            // Writes the prefix in its canonical casing, because the search above ignored case.
            return prefix + text.Substring(prefix.Length);
        }

        /// <summary>
        /// Maps Base64Url to standard Base64 and pads to a multiple of four: a 10-character token
        /// gets "==" and an 11-character token gets "=". Malformed input throws, and LoadKeys
        /// catches it.
        /// </summary>
        private static byte[] FromBase64Url(string value)
        {
            string text = value.Replace('-', '+').Replace('_', '/');
            while (text.Length % 4 != 0) text += "=";
            return Convert.FromBase64String(text);
        }

        private static string FindValue(string text, string key)
        {
            return FindValueFlexible(text, key);
        }

        /// <summary>
        /// Returns the trimmed value of the first line whose trimmed key matches
        /// case-insensitively; returns "" for null text or no match.
        /// </summary>
        private static string FindValueFlexible(string text, string key)
        {
            if (text == null) return "";

            // Strip BOMs and carriage returns.
            string normalized = text.Replace("\uFEFF", "").Replace("\r", "");

            foreach (string rawLine in normalized.Split('\n'))
            {
                string line = rawLine.Trim();
                int split = line.IndexOf('=');
                if (split > 0 && string.Equals(line.Substring(0, split).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(split + 1).Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Missing keys become "", so later Length checks never see null.
        /// </summary>
        private static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : "";
        }
    }
}
