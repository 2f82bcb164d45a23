using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PelveRio.AIConnector.Core;

namespace PelveRio.PilotChat.Config
{
    // Per-provider DPAPI key vault. Keys are encrypted with Windows Data
    // Protection API (CurrentUser scope) and stored under
    // %LOCALAPPDATA%\PelveRio\Pilot so that:
    //   - the plaintext key is never written to JSON config or logs,
    //   - decryption is locked to the Windows logon account on this machine.
    // Keys are namespaced by provider id so each provider can carry its own
    // account without stepping on each other.
    internal static class ApiKeyVault
    {
        // Each provider gets its own file named `chat_secret_{providerId}.bin`.
        // The legacy "chat_secret.bin" single-key file is migrated on first
        // access — see MigrateLegacyIfNeeded.
        private const string FilePrefix = "chat_secret_";
        /// <summary>
        /// GetSecretFilePath, HasAnyKey and ClearAll all build or match names from these two
        /// constants, so changing either one hides keys already saved.
        /// </summary>
        private const string FileSuffix = ".bin";
        private const string LegacySingleFile = "chat_secret.bin";

        // Controls whether legacy migration has been attempted this session.
        private static bool _migrationChecked;

        private static string SecretsDirectory()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelveRio", "Pilot");
            // Failures are swallowed, so the path comes back even when the directory can't be
            // created; reads then fail and are handled by each caller.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        // Entropy differs per provider so DPAPI-encrypted blobs
        // cannot be decrypted by a different reader even with file access.
        private static byte[] EntropyFor(string providerId)
        {
            // The provider id is lower-cased here, but the file name is scrubbed separately, so
            // "Open AI" and "OpenAI" share a file but not an entropy.
            var salt = "pelverio.pilotchat.v2." + (providerId ?? "").ToLowerInvariant();
            return Encoding.UTF8.GetBytes(salt);
        }

        public static string GetSecretFilePath(string providerId)
        {
            // Strips everything except letters, digits, '-' and '_', so the id can never add path
            // separators or "..".
            var safe = SanitizeProviderId(providerId);
            return Path.Combine(SecretsDirectory(), FilePrefix + safe + FileSuffix);
        }

        private static string SanitizeProviderId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "default";
            // An id made up entirely of stripped characters, such as "///", maps to "default",
            // like an empty id.
            var scrubbed = new string((id ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            return string.IsNullOrEmpty(scrubbed) ? "default" : scrubbed.ToLowerInvariant();
        }

        public static bool HasKey(string providerId)
        {
            try
            {
                // Runs migration first, so a legacy key counts as present under "google" on the
                // first check.
                MigrateLegacyIfNeeded();
                return File.Exists(GetSecretFilePath(providerId));
            }
            catch { return false; }
        }

        /// <summary>True if any provider has a saved key — used by callers that
        /// still need a "vault on disk" check without naming a specific provider.</summary>
        public static bool HasAnyKey()
        {
            try
            {
                MigrateLegacyIfNeeded();
                var dir = SecretsDirectory();
                if (!Directory.Exists(dir)) return false;
                return Directory.EnumerateFiles(dir, FilePrefix + "*" + FileSuffix).Any();
            }
            catch { return false; }
        }

        public static bool Save(string providerId, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(providerId))
            {
                PilotLog.Warn("ApiKeyVault.Save called with empty providerId — refusing.");
                return false;
            }
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                PilotLog.Warn("ApiKeyVault.Save called with empty key — refusing.");
                return false;
            }
            try
            {
                var plain = Encoding.UTF8.GetBytes(apiKey.Trim());
                // CurrentUser scope: only this Windows account can unprotect the blob, and it has
                // to be given the same entropy.
                var protectedBytes = ProtectedData.Protect(plain, EntropyFor(providerId), DataProtectionScope.CurrentUser);
                var path = GetSecretFilePath(providerId);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Replace via temp file + rename so a crash never leaves the vault in a
                // half-written state that would fail to decrypt on the next boot.
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, protectedBytes);
                // File.Move refuses to overwrite, so an existing key file is swapped in place with
                // File.Replace and the previous key stays until the new one is in.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                // Clear plaintext from memory as soon as possible.
                Array.Clear(plain, 0, plain.Length);
                PilotLog.Info($"Pilot Chat API key saved for provider '{providerId}'.");
                return true;
            }
            catch (Exception ex) { PilotLog.Error($"ApiKeyVault.Save({providerId}) failed.", ex); return false; }
        }

        public static string Load(string providerId)
        {
            if (string.IsNullOrWhiteSpace(providerId)) return null;
            // Migration errors must not stop loading a key that is already in the new format.
            try { MigrateLegacyIfNeeded(); } catch { }
            var path = GetSecretFilePath(providerId);
            if (!File.Exists(path)) return null;
            try
            {
                var raw = File.ReadAllBytes(path);
                // An empty file counts as no key and is never passed to Unprotect.
                if (raw.Length == 0) return null;
                var plain = ProtectedData.Unprotect(raw, EntropyFor(providerId), DataProtectionScope.CurrentUser);
                var key = Encoding.UTF8.GetString(plain);
                Array.Clear(plain, 0, plain.Length);
                // A key that decrypts to whitespace is reported as missing rather than returned.
                return string.IsNullOrWhiteSpace(key) ? null : key;
            }
            catch (CryptographicException ex)
            {
                // Different Windows user / different machine → can't decrypt. Treat as "no key"
                // rather than blowing up the whole add-in; user can re-enter their key.
                PilotLog.Warn($"ApiKeyVault: '{providerId}' key could not be decrypted — likely cross-user/machine. ({ex.Message})");
                return null;
            }
            catch (Exception ex) { PilotLog.Error($"ApiKeyVault.Load({providerId}) failed.", ex); return null; }
        }

        public static bool Clear(string providerId)
        {
            try
            {
                var path = GetSecretFilePath(providerId);
                // Clearing a provider with no saved key still returns true.
                if (File.Exists(path)) File.Delete(path);
                PilotLog.Info($"Pilot Chat API key cleared for '{providerId}'.");
                return true;
            }
            catch (Exception ex) { PilotLog.Error($"ApiKeyVault.Clear({providerId}) failed.", ex); return false; }
        }

        /// <summary>Removes every saved provider key.</summary>
        public static bool ClearAll()
        {
            try
            {
                var dir = SecretsDirectory();
                foreach (var f in Directory.EnumerateFiles(dir, FilePrefix + "*" + FileSuffix))
                {
                    // A single file that can't be deleted does not stop the rest, and the method
                    // still returns true.
                    try { File.Delete(f); } catch { }
                }
                var legacy = Path.Combine(dir, LegacySingleFile);
                if (File.Exists(legacy)) { try { File.Delete(legacy); } catch { } }
                return true;
            }
            catch (Exception ex) { PilotLog.Error("ApiKeyVault.ClearAll failed.", ex); return false; }
        }

        // Migration: if the legacy chat_secret.bin exists, decrypt it with the
        // OLD entropy, re-save under provider "google" with the new entropy,
        // then delete the old file.
        private static void MigrateLegacyIfNeeded()
        {
            // The flag is set before the work is tried, so a failed migration is not retried until
            // the next session; this flag has no thread synchronisation.
            if (_migrationChecked) return;
            _migrationChecked = true;
            try
            {
                var legacyPath = Path.Combine(SecretsDirectory(), LegacySingleFile);
                if (!File.Exists(legacyPath)) return;
                var raw = File.ReadAllBytes(legacyPath);
                var oldSalt = Encoding.UTF8.GetBytes("pelverio.pilotchat.v1");
                byte[] plain;
                try
                {
                    // The legacy blob uses the fixed v1 entropy, not a per-provider one.
                    plain = ProtectedData.Unprotect(raw, oldSalt, DataProtectionScope.CurrentUser);
                }
                catch
                {
                    PilotLog.Debug("Legacy key file present but undecryptable; leaving alone.");
                    return;
                }
                var key = Encoding.UTF8.GetString(plain);
                Array.Clear(plain, 0, plain.Length);
                // The legacy file is deleted only after Save succeeds, so the key is never lost if
                // saving fails.
                if (Save("google", key))
                {
                    try { File.Delete(legacyPath); } catch { }
                    PilotLog.Info("Migrated legacy chat key to provider 'google'.");
                }
            }
            catch (Exception ex) { PilotLog.Debug("Legacy key migration skipped: " + ex.Message); }
        }
    }

    // Response depth tiers ('fast', 'balanced', 'deep'). The stored value is
    // `ResponseDepth` in the chat settings.
    internal static class ResponseDepths
    {
        public const string Fast     = "fast";
        public const string Balanced = "balanced";
        public const string Deep     = "deep";

        /// <summary>
        /// The comparison is exact and case-sensitive; "Fast" is invalid and falls back to
        /// Balanced.
        /// </summary>
        public static bool IsValid(string v) => v == Fast || v == Balanced || v == Deep;

        /// <summary>Current depth, read from the chat settings. Falls back
        /// to Balanced for invalid / unset values.</summary>
        public static string Current
        {
            get
            {
                var v = PilotChatApp.Settings?.ResponseDepth;
                return IsValid(v) ? v : Balanced;
            }
        }
    }
}
