/*
 * Watches for a dialog that opens after a snapshot and types text into its search field. The
 * caller takes SnapshotDialogs before opening the dialog, then passes that set and the text to
 * TypeIntoNewDialogSearchBox. That starts a background thread which repeatedly enumerates this
 * process's visible dialogs and ignores those in the snapshot. For the first new dialog with a
 * visible Edit child and a list control, the thread posts the text one character at a time. Each
 * Win32 call is wrapped so that failures end quietly instead of throwing to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PelveRio.DataBuild.Core
{
    /// <summary>
    /// Fills the search box of a newly opened dialog of this process.
    /// A background thread watches for a visible <c>#32770</c> dialog that was not open before,
    /// takes its first visible <c>Edit</c> child (only when the dialog also holds a list) and
    /// posts the text to it as WM_CHAR messages.
    /// </summary>
    internal static class RevitDialogSearchAutomation
    {
        /// <summary>
        /// Returning true from the callback continues enumeration; every callback here returns
        /// true, so all windows are visited.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Auto)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private const uint WM_CHAR = 0x0102;

        /// <summary>
        /// Read once when the class is first used; comparing against it keeps other processes'
        /// windows out of every search.
        /// </summary>
        private static readonly uint OwnProcessId = (uint)Process.GetCurrentProcess().Id;
        private const string DialogClass = "#32770";

        /// <summary>
        /// Returns handles of this process's visible #32770 windows. A window that throws is
        /// skipped, and a failed enumeration returns the handles gathered so far.
        /// </summary>
        public static HashSet<IntPtr> SnapshotDialogs()
        {
            var set = new HashSet<IntPtr>();
            try
            {
                EnumWindows((h, l) =>
                {
                    try { if (IsOwnVisibleDialog(h)) set.Add(h); } catch { }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return set;
        }

        /// <summary>
        /// Returns at once. The background thread does not keep the process alive, and the caller
        /// can open the dialog right after this call. Empty text does nothing, and a null snapshot
        /// makes every open dialog count as new.
        /// </summary>
        public static void TypeIntoNewDialogSearchBox(HashSet<IntPtr> before, string text, int timeoutMs = 8000)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (before == null) before = new HashSet<IntPtr>();

            try
            {
                var th = new Thread(() => Watch(before, text, timeoutMs))
                {
                    IsBackground = true,
                    Name = "VELMETIX DataBuild param-dialog search fill",
                };
                th.Start();
            }
            catch { }
        }

        private static void Watch(HashSet<IntPtr> before, string text, int timeoutMs)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                // Polls every 120 ms, about 66 rounds with the default 8000 ms. A new dialog
                // without a search box is retried next round, and the thread ends after the first
                // fill or at timeout.
                while (sw.ElapsedMilliseconds < timeoutMs)
                {
                    Thread.Sleep(120);
                    foreach (var dlg in SnapshotDialogs())
                    {
                        if (before.Contains(dlg)) continue;
                        var box = FindSearchBox(dlg);
                        if (box == IntPtr.Zero) continue;
                        TypeText(box, text);
                        return;
                    }
                }
            }
            catch { }
        }

        private static IntPtr FindSearchBox(IntPtr dialog)
        {
            IntPtr firstEdit = IntPtr.Zero;
            bool sawList = false;
            try
            {
                EnumChildWindows(dialog, (child, l) =>
                {
                    try
                    {
                        var cls = GetClass(child);
                        if (cls.Length == 0) return true;
                        // Only the first visible Edit is kept. Any child whose class name contains
                        // "list" in any case marks the list, and FindSearchBox needs both to
                        // return the Edit.
                        if (firstEdit == IntPtr.Zero
                            && string.Equals(cls, "Edit", System.StringComparison.OrdinalIgnoreCase)
                            && IsWindowVisible(child))
                        {
                            firstEdit = child;
                        }
                        else if (!sawList && cls.IndexOf("list", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            sawList = true;
                        }
                    }
                    catch { }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return firstEdit != IntPtr.Zero && sawList ? firstEdit : IntPtr.Zero;
        }

        private static void TypeText(IntPtr edit, string text)
        {
            try
            {
                for (int i = 0; i < text.Length; i++)
                {
                    // Each UTF-16 character goes out as one WM_CHAR. PostMessage queues without
                    // waiting, and the 8 ms pause spaces the characters.
                    PostMessage(edit, WM_CHAR, (IntPtr)(uint)text[i], IntPtr.Zero);
                    Thread.Sleep(8);
                }
            }
            catch { }
        }

        private static bool IsOwnVisibleDialog(IntPtr h)
        {
            uint pid;
            // Checks the owning process first, then visibility, then an exact, case-sensitive
            // match on the standard dialog class.
            GetWindowThreadProcessId(h, out pid);
            if (pid != OwnProcessId) return false;
            if (!IsWindowVisible(h)) return false;
            return string.Equals(GetClass(h), DialogClass, System.StringComparison.Ordinal);
        }

        private static string GetClass(IntPtr h)
        {
            try
            {
                // A zero return from GetClassName yields an empty string, which FindSearchBox
                // skips.
                var sb = new StringBuilder(256);
                return GetClassName(h, sb, sb.Capacity) > 0 ? sb.ToString() : string.Empty;
            }
            catch { return string.Empty; }
        }
    }
}
