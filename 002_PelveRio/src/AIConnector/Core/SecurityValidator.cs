using System.Text.RegularExpressions;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Deny-list for the C# that execute_revit_code runs inside Revit: no processes, file-system
    /// deletes, registry, network, native code, dynamic assembly loading or shutting Revit down.
    /// The AutoCAD build (execute_autocad_code) also refuses any file access.
    /// </summary>
    internal class SecurityValidator
    {
        protected SecurityValidator() { }

        internal sealed class ValidationResult
        {
            public bool IsAllowed { get; set; }
            public string? RejectionReason { get; set; }
            public string? MatchedPattern { get; set; }
        }

        private static readonly (string Pattern, string Reason)[] Denied =
        {
            (@"\bProcess\s*\.\s*Start\b|\bProcessStartInfo\b", "Starting other programs is not allowed."),
            (@"\b(File|Directory)\s*\.\s*(Delete|Move|Replace)\b|\bFileInfo\b[\s\S]*\.Delete\s*\(", "Deleting or moving files is not allowed."),
#if ACAD
            (@"\b(File|Directory)\s*\.|\b(FileInfo|DirectoryInfo|FileStream|StreamReader|StreamWriter)\b", "Reading or writing files is not allowed."),
#endif
            (@"\bMicrosoft\s*\.\s*Win32\b|\bRegistry(Key)?\b", "Registry access is not allowed."),
            (@"\bSystem\s*\.\s*Net\b|\bHttpClient\b|\bWebClient\b|\bWebRequest\b|\bSocket\b|\bTcpClient\b", "Network access is not allowed."),
            (@"\bDllImport\b|\bMarshal\s*\.|\bunsafe\b", "Native code is not allowed."),
            (@"\bAssembly\s*\.\s*(Load|LoadFrom|LoadFile|UnsafeLoadFrom)\b|\bAppDomain\b|\bActivator\s*\.\s*CreateInstance\b|\bSystem\s*\.\s*Reflection\s*\.\s*Emit\b", "Loading or generating code is not allowed."),
            (@"\bEnvironment\s*\.\s*(Exit|FailFast)\b|\bApplication\s*\.\s*Exit\b", "Shutting down Revit is not allowed."),
        };

        public static ValidationResult Validate(string code) => Check(code, Denied);

        /// <summary>The first deny-list pattern the code matches, if any, rejects it.</summary>
        protected static ValidationResult Check(string code, (string Pattern, string Reason)[] denied)
        {
            if (string.IsNullOrWhiteSpace(code))
                return new ValidationResult { IsAllowed = false, RejectionReason = "No code given." };
            foreach (var (pattern, reason) in denied)
            {
                var m = Regex.Match(code, pattern);
                if (m.Success) return new ValidationResult { IsAllowed = false, RejectionReason = reason, MatchedPattern = m.Value };
            }
            return new ValidationResult { IsAllowed = true };
        }
    }
}
