using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelveRio.Core.Infrastructure
{
    /// <summary>
    /// Persists the license key and username to the user's APPDATA folder so the
    /// plugin can auto-activate on subsequent launches without re-prompting.
    /// </summary>
    internal static class LicenseManager
    {
        // Under ..\AppData\Roaming\PelveRio\License\
        private static readonly string LicenseDir = InitLicenseDir();
        /// <summary>
        /// These paths are computed once, when the type is first used, so InitLicenseDir's file
        /// migration also runs at that point.
        /// </summary>
        private static readonly string KeyFile    = Path.Combine(LicenseDir, "key.dat");
        private static readonly string UserFile   = Path.Combine(LicenseDir, "user.dat");
        private static readonly string CheckFile  = Path.Combine(LicenseDir, "check.dat");

        private static string InitLicenseDir()
        {
            // Each MigrateFile call takes its old path and its new path, and a file is renamed
            // only when it exists under the old name.
            var dir = VelmetixAppData.RoamingDir("License");
            // One-time migration from the flat ..\Roaming\PelveRio\license.* layout.
            VelmetixAppData.MigrateFile(VelmetixAppData.LegacyRoaming("license.key"),  Path.Combine(dir, "key.dat"));
            VelmetixAppData.MigrateFile(VelmetixAppData.LegacyRoaming("license.user"), Path.Combine(dir, "user.dat"));
            VelmetixAppData.MigrateFile(VelmetixAppData.LegacyRoaming("license.check"), Path.Combine(dir, "check.dat"));
            return dir;
        }

        // ---- tiny protect/unprotect helpers (single-line files) ----
        private static byte[] Entropy(string tag)
        {
            // Changing this string ("…v1") invalidates every stored credential;
            // files that fail to decrypt fall into the CryptographicException
            // path in ReadProtected().
            return Encoding.UTF8.GetBytes("pelverio.license.v1." + tag);
        }

        public static void SaveCredentials(string username, string key)
        {
            Directory.CreateDirectory(LicenseDir);
            // A null key or username is stored as an empty string, and GetSavedKey and
            // GetSavedUser read an empty string back as null.
            WriteProtected(KeyFile,  key?.Trim() ?? string.Empty, "key");
            WriteProtected(UserFile, username?.Trim() ?? string.Empty, "user");
        }

        /// <summary>
        /// Null covers a missing file, an empty file, an unreadable file and an empty value alike,
        /// so callers cannot tell these cases apart.
        /// </summary>
        public static string? GetSavedKey() { var s = ReadProtected(KeyFile,  "key");  return string.IsNullOrEmpty(s) ? null : s; }
        public static string? GetSavedUser() { var s = ReadProtected(UserFile,  "user"); return string.IsNullOrEmpty(s) ? null : s; }

        public static void ClearCredentials()
        {
            // check.dat is removed together with the credentials, so after a clear there is no
            // offline grace window until a check succeeds again.
            TryDelete(KeyFile);
            TryDelete(UserFile);
            TryDelete(CheckFile);
        }

        // ---- last successful check timestamp (check.dat) ----

        /// <summary>Stores the current UTC time as check.dat.</summary>
        public static void SaveLastCheckDate()
        {
            try
            {
                Directory.CreateDirectory(LicenseDir);
                // Written as invariant UTC with a trailing Z, which IsLastCheckValid parses with
                // AssumeUniversal.
                WriteProtected(CheckFile, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), "check");
            }
            catch
            {
                // Best-effort offline cache — a failed write only shortens the
                // grace window, it never breaks a working (Active) session.
            }
        }

        /// <summary>True when check.dat exists and holds a valid timestamp no more than maxDays days old (offline grace).</summary>
        public static bool IsLastCheckValid(int maxDays = 3)
        {
            try
            {
                var text = ReadProtected(CheckFile, "check");
                if (string.IsNullOrEmpty(text))
                    return false;

                if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                        out var lastCheckUtc))
                {
                    // For example, a check saved 2.5 days ago gives 2.5 and is accepted; one saved
                    // 3.1 days ago is rejected when maxDays is 3.
                    var ageDays = (DateTime.UtcNow - lastCheckUtc.ToUniversalTime()).TotalDays;
                    // A future-dated timestamp (large negative age) is rejected too —
                    // only a genuinely recent, non-negative age counts as an offline grace window.
                    return ageDays >= 0 && ageDays <= maxDays;
                }
            }
            catch
            {
                // Fall through — unreadable cache = no grace window, caller re-checks with the server.
            }
            return false;
        }
        // ---- low-level helpers ----

        private static void WriteProtected(string path, string value, string tag)
        {
            // UTF-8 of the payload, DPAPI-protected (current user + the
            // per-file entropy above) before it touches disk. Written to a
            // temp file and then moved into place.
            var plain = Encoding.UTF8.GetBytes(value ?? string.Empty);
            byte[] protectedBytes;
            // CurrentUser scope means only the same Windows user can decrypt the file; another
            // account, or a copy of the roaming profile on another machine, can make Unprotect
            // fail.
            try { protectedBytes = ProtectedData.Protect(plain, Entropy(tag), DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            // The new content goes to a temporary file first, so a failed write leaves the
            // previous file in place.
            File.WriteAllBytes(tmp, protectedBytes);
            // Delete followed by Move is two separate steps; if the process stops between them,
            // only the .tmp file remains, and TryDelete also removes that file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Returns the saved plaintext. A legacy (pre-DPAPI) file is upgraded
        /// in place on first read. The legacy `check` cache file held Base64;
        /// the credentials were plaintext.
        /// </summary>
        private static string? ReadProtected(string path, string tag)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length == 0) return null;

                try
                {
                    var plain = ProtectedData.Unprotect(bytes, Entropy(tag), DataProtectionScope.CurrentUser);
                    // The plaintext buffer is zeroed after decoding; the returned string itself
                    // stays in memory.
                    try { return Encoding.UTF8.GetString(plain); }
                    finally { Array.Clear(plain, 0, plain.Length); }
                }
                catch (CryptographicException)
                {
                    // One-time legacy upgrade: the file predates DPAPI and
                    // still holds the old single-line content. Re-write it
                    // protected before returning.
                    var legacyText = TryDecodeLegacy(Encoding.UTF8.GetString(bytes).Trim(), tag);
                    // The legacy plaintext is returned even if the protected rewrite fails, so
                    // reading still works when the folder is read-only.
                    if (legacyText != null) { try { WriteProtected(path, legacyText, tag); } catch { /* read-only dir — read the legacy copy this time, upgrade next launch */ } return legacyText; }
                    return null; // not legacy either — truly corrupt/unreadable
                }
            }
            catch { return null; }
        }

        private static string? TryDecodeLegacy(string text, string tag)
        {
            if (string.IsNullOrEmpty(text)) return null;
            if (tag == "check")
            {
                // Legacy check files held Base64 of the timestamp text, so text that fails Base64
                // decoding counts as unreadable and gives no grace window.
                try { return Encoding.UTF8.GetString(Convert.FromBase64String(text)); }
                catch { return null; } // not valid legacy Base64 either
            }
            // Any bytes that fail DPAPI are accepted as a legacy key or user, including a
            // protected file written by another Windows user.
            return text; // key/user were always plaintext UTF-8
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            // Also removes a .tmp file left behind by an interrupted WriteProtected.
            try { if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp"); } catch { }
        }
    }
}
