namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// Deny-list for the Python written into Dynamo nodes: no shells or processes, file deletes,
    /// network, ctypes, dynamic code or exiting the host.
    /// </summary>
    internal sealed class PythonSecurityValidator : SecurityValidator
    {
        private static readonly (string Pattern, string Reason)[] Denied =
        {
            (@"\bimport\s+(subprocess|socket|ctypes|urllib\d?|requests|http|ftplib|smtplib|winreg|_winreg)\b|\bfrom\s+(subprocess|socket|ctypes|urllib\d?|requests|http|ftplib|smtplib|winreg|_winreg)\b", "This module is not allowed."),
            (@"\bos\s*\.\s*(system|popen|remove|unlink|rmdir|removedirs|spawn\w*|exec\w*|kill)\b", "Shell, process or delete calls are not allowed."),
            (@"\bshutil\s*\.\s*(rmtree|move)\b", "Deleting or moving files is not allowed."),
            (@"\b(eval|exec|compile|__import__)\s*\(", "Dynamic code is not allowed."),
            (@"\bsys\s*\.\s*exit\b|\bexit\s*\(|\bquit\s*\(", "Exiting the host is not allowed."),
            (@"\bSystem\s*\.\s*Diagnostics\s*\.\s*Process\b|\bProcess\s*\.\s*Start\b", "Starting other programs is not allowed."),
            (@"\bSystem\s*\.\s*Net\b|\bWebClient\b", "Network access is not allowed."),
        };

        public static new ValidationResult Validate(string code) => Check(code, Denied);
    }
}
