/*
 * Lets the user choose a folder and returns its file system path. TryPick first drives the shell's
 * COM file-open dialog in folder mode through hand-declared IFileDialog and IShellItem interfaces.
 * When that COM type cannot be created or cast, or any exception escapes it, the WinForms
 * FolderBrowserDialog is shown instead. A cancel in the modern dialog returns false without
 * falling back, and each COM object it acquires is released in a finally block.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelveRio.Common.UI
{
    /// <summary>
    /// Folder browser that looks like Windows 11 (Shell IFileDialog with
    /// FOS_PICKFOLDERS) and falls back gracefully to WinForms on failure.
    /// </summary>
    public static class VelmetixFolderPicker
    {
        /// <summary>
        /// Class id passed to Type.GetTypeFromCLSID; the created object must implement the
        /// IFileDialog interface declared below.
        /// </summary>
        private static readonly Guid CLSID_FileOpenDialog = new Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7");

        /// <summary>
        /// Shell option flags OR-ed into the dialog's existing options: pick folders, allow only
        /// file system items, and require an existing path.
        /// </summary>
        private const uint FOS_PICKFOLDERS   = 0x00000020;
        private const uint FOS_FORCEFILESYSTEM = 0x00000040;
        private const uint FOS_PATHMUSTEXIST = 0x00000800;
        /// <summary>
        /// Makes IShellItem.GetDisplayName return a plain file system path rather than a display
        /// label.
        /// </summary>
        private const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>
        /// PreserveSig false turns a failing HRESULT into an exception, which the caller's empty
        /// catch absorbs.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            IntPtr pbc,
            ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out object ppv);

        /// <summary>
        /// COM dispatches by slot order, so the members must stay in the native order; Show comes
        /// first because it is the one method of the base IModalWindow. Members this code never
        /// calls have empty parameter lists and only hold their slots.
        /// </summary>
        [ComImport]
        [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            /// <summary>
            /// The HRESULT is returned instead of thrown, so a cancel comes back as a non-zero code
            /// rather than an exception.
            /// </summary>
            [PreserveSig] int Show(IntPtr hwndOwner);
            void SetFileTypes();
            void SetFileTypeIndex();
            void GetFileTypeIndex();
            void Advise();
            void Unadvise();
            void SetOptions(uint fos);
            void GetOptions(out uint fos);
            void SetDefaultFolder(IShellItem psi);
            void SetFolder(IShellItem psi);
            void GetFolder(out IShellItem ppsi);
            void GetCurrentSelection(out IShellItem ppsi);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetFileName();
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void SetFileNameLabel();
            void GetResult(out IShellItem ppsi);
            void AddPlace();
            void SetDefaultExtension();
            void Close();
            void SetClientGuid();
            void ClearClientData();
            void SetFilter();
        }

        /// <summary>
        /// Only GetDisplayName is called; the other members only keep the slot order.
        /// </summary>
        [ComImport]
        [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler();
            void GetParent();
            void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            void GetAttributes();
            void Compare();
        }

        /// <summary>Modern Vista+ Explorer folder dialog. False if cancelled.</summary>
        public static bool TryPick(string title, string initialFolder, IntPtr owner, out string selectedPath)
        {
            // Cleared first so the out value is defined even if an exception skips to the legacy
            // path.
            selectedPath = null;
            try
            {
                return TryPickModern(title, initialFolder, owner, out selectedPath);
            }
            catch
            {
                // The legacy dialog is shown without the owner handle.
                return TryPickLegacy(title, initialFolder, out selectedPath);
            }
        }

        private static bool TryPickModern(string title, string initialFolder, IntPtr owner, out string selectedPath)
        {
            selectedPath = null;
            object native = null;
            IShellItem initial = null;
            IShellItem result = null;
            try
            {
                var dialogType = Type.GetTypeFromCLSID(CLSID_FileOpenDialog);
                if (dialogType == null) return TryPickLegacy(title, initialFolder, out selectedPath);
                native = Activator.CreateInstance(dialogType);
                var dialog = native as IFileDialog;
                if (dialog == null) return TryPickLegacy(title, initialFolder, out selectedPath);

                // Reading the current options first and OR-ing the flags in keeps whatever the
                // dialog already had set.
                dialog.GetOptions(out var options);
                dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
                if (!string.IsNullOrEmpty(title)) dialog.SetTitle(title);

                // If the initial folder is missing or does not exist, the dialog opens at its own
                // default location; a failure to create the shell item has the same result.
                if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder))
                {
                    try
                    {
                        var shellItemGuid = typeof(IShellItem).GUID;
                        SHCreateItemFromParsingName(
                            initialFolder, IntPtr.Zero,
                            ref shellItemGuid,
                            out var createdItem);
                        initial = createdItem as IShellItem;
                        if (initial != null) dialog.SetFolder(initial);
                    }
                    catch { }
                }

                // Non-zero covers both a cancel and a failure, and neither one falls back to the
                // legacy dialog.
                if (dialog.Show(owner) != 0) return false; // cancelled or failed
                dialog.GetResult(out result);
                if (result == null) return false;
                result.GetDisplayName(SIGDN_FILESYSPATH, out string path);
                if (string.IsNullOrWhiteSpace(path)) return false;
                selectedPath = path;
                return true;
            }
            finally
            {
                // Released in reverse order of acquisition; entries left null by an early return
                // are skipped by ReleaseCom.
                ReleaseCom(result);
                ReleaseCom(initial);
                ReleaseCom(native);
            }
        }

        private static void ReleaseCom(object o)
        {
            try
            {
                // Marshal.IsComObject keeps non-COM objects out of ReleaseComObject, and errors
                // during release are ignored so cleanup cannot replace the method's result.
                if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
            }
            catch { }
        }

        private static bool TryPickLegacy(string title, string initialFolder, out string selectedPath)
        {
            selectedPath = null;
            try
            {
                using (var fbd = new FolderBrowserDialog
                {
                    Description = title,
                    ShowNewFolderButton = true
                })
                {
                    if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
                        fbd.SelectedPath = initialFolder;

                    // Any result other than OK returns false with selectedPath still null, and so
                    // does any exception.
                    if (fbd.ShowDialog() != DialogResult.OK) return false;
                    selectedPath = fbd.SelectedPath;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
