using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PelveRio.AIConnector.Core;
using PelveRio.Common.UI;
using PelveRio.PilotChat.Chat;
using PelveRio.PilotChat.Config;
using PelveRio.PilotChat.Llm;

namespace PelveRio.PilotChat.UI;

public partial class ChatPane
{
    /// <summary>
    /// Paperclip click — default action is "Attach file from disk" so
    /// the original UX (one click → file picker) is preserved. The
    /// caret to the right of the button pops the parent menu Popup
    /// (<see cref="AttachViewPopup"/>) which adds the Revit-context
    /// attach options.
    /// </summary>
    private void AttachFileBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new OpenFileDialog
            {
                Title = "Attach a file to your message",
                Filter =
                    "Attachments|*.png;*.jpg;*.jpeg;*.pdf;*.txt;*.csv;*.md;*.json;*.log;*.xlsx;*.docx" +
                    "|Images (PNG, JPG)|*.png;*.jpg;*.jpeg" +
                    "|PDF|*.pdf" +
                    "|Office (Excel, Word)|*.xlsx;*.docx" +
                    "|Text & CSV|*.txt;*.csv;*.md;*.json;*.log",
                Multiselect = true,
                CheckFileExists = true
            };

            PilotLog.Info("AttachFileBtn_Click: opening file picker.");
            // ShowDialog returns null or false when the dialog is cancelled; only true goes on to
            // add files.
            bool? ok = dlg.ShowDialog();
            PilotLog.Info($"AttachFileBtn_Click: file picker returned {ok}.");
            if (ok != true) return;

            foreach (var path in dlg.FileNames)
                TryAddAttachmentFromFile(path);
        }
        catch (Exception ex)
        {
            PilotLog.Error("AttachFileBtn_Click failed.", ex);
        }
    }

    /// <summary>
    /// Caret button next to the paperclip — opens the parent Popup
    /// hosting the three "Attach a screenshot of Revit" options. The
    /// popup is anchored on the caret button itself so the menu pops
    /// up over the input row.
    /// </summary>
    private void AttachViewBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (AttachViewPopup == null) return;
            if (sender is not Button btn) return;
            AttachViewPopup.PlacementTarget = btn;
            // Toggles the popup rather than only opening it, so a second click on the caret closes
            // it again.
            AttachViewPopup.IsOpen = !AttachViewPopup.IsOpen;
        }
        catch (Exception ex)
        {
            PilotLog.Error("AttachViewBtn_Click failed.", ex);
        }
    }

    /// <summary>
    /// HWND of the running Revit main window. Used by every Pilot Chat
    /// <see cref="VelmetixConfirmDialog"/> so the dialog pops on top of
    /// Revit's process instead of behind it - the user never loses
    /// the ask + decide cycle to a focus drift in the Win32 stacking
    /// order. Returns <see cref="IntPtr.Zero"/> if the handle can't be
    /// read.
    /// </summary>
    private static nint GetRevitOwnerHandle()
    {
        // The Revit window owner can throw when the handle can't be read. IntPtr.Zero means the
        // dialog has no owner window.
        try { return PelveRio.Common.UI.RevitWindowOwner.Handle; }
        catch { return IntPtr.Zero; }
    }

    /// <summary>
    /// Close the parent attach popup — called by every Revit-context
    /// menu handler so the caret flyout dismisses as soon as the user
    /// picks an option. Safe to call when no popup is open.
    /// </summary>
    private void DismissAttachViewPopup()
    {
        try { if (AttachViewPopup != null) AttachViewPopup.IsOpen = false; }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// "Current view" — exports the active view to a temp PNG and
    /// attaches it as a regular image chip on the next user message.
    ///
    /// Empty-state case (no active view, e.g. drafting workspace with
    /// no view open) surfaces a friendly inline message instead of a
    /// crash so the user understands what's wrong.
    /// </summary>
    private async void AttachRevitView_Click(object sender, RoutedEventArgs e)
    {
        // The popup is closed before the await, so it is already gone when a result dialog or an
        // error appears.
        DismissAttachViewPopup();

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the dialog and the chip
            // collections below require.
            var att = await RevitContextAttach.AttachCurrentViewAsImageAsync().ConfigureAwait(true);
            // A null result means there was nothing to attach; real export failures arrive as
            // exceptions and go to the catch below.
            if (att == null)
            {
                VelmetixConfirmDialog.ShowInfo(
                    "VELMETIX Tools — Pilot Chat",
                    "No active view",
                    "Open a view in Revit, then try \"Current view\" again to attach it as an image.",
                    VelmetixConfirmIntent.Info,
                    GetRevitOwnerHandle());
                return;
            }
            TryEnqueueRevitContextAttachment(att);
        }
        catch (Exception ex)
        {
            PilotLog.Error("AttachRevitView_Click failed.", ex);
            VelmetixConfirmDialog.ShowInfo(
                "VELMETIX Tools — Pilot Chat",
                "Couldn't export the active view",
                "Revit refused to export the current view. Check that the view isn't restricted or zoomed off-canvas, then try again.",
                VelmetixConfirmIntent.Warning,
                GetRevitOwnerHandle());
        }
    }

    /// <summary>
    /// "Selection info" — harvests Id / Category / Family / Type +
    /// every visible parameter from the current selection. Single
    /// element → text card attachment (cheap on tokens, ideal for
    /// "what does this wall say?" queries). Multiple elements → CSV
    /// attachment so a 100-element selection doesn't blow the model's
    /// context window.
    ///
    /// Empty selection surfaces a friendly hint instead of exporting
    /// an empty card the model would gladly make up content for.
    /// </summary>
    private async void AttachRevitSelection_Click(object sender, RoutedEventArgs e)
    {
        DismissAttachViewPopup();

        try
        {
            var att = await RevitContextAttach.AttachSelectionInfoAsync().ConfigureAwait(true);
            if (att == null)
            {
                VelmetixConfirmDialog.ShowInfo(
                    "VELMETIX Tools — Pilot Chat",
                    "Nothing selected",
                    "Select one or more elements in Revit, then try \"Selection info\" again. A single element attaches as a text card with parameters; multiple elements attach as a CSV.",
                    VelmetixConfirmIntent.Info,
                    GetRevitOwnerHandle());
                return;
            }
            TryEnqueueRevitContextAttachment(att);
        }
        catch (Exception ex)
        {
            PilotLog.Error("AttachRevitSelection_Click failed.", ex);
            VelmetixConfirmDialog.ShowInfo(
                "VELMETIX Tools — Pilot Chat",
                "Couldn't read the current selection",
                "Pilot Chat couldn't access the active document. Make sure Revit isn't showing a modal dialog, then try again.",
                VelmetixConfirmIntent.Warning,
                GetRevitOwnerHandle());
        }
    }

    /// <summary>
    /// "Active warnings" — exports the entries in the active
    /// document's WarningManager to a CSV scratch file and attaches
    /// it as a Pilot Chat attachment.
    ///
    /// Empty state surfaces a friendly "0 warnings" hint rather than
    /// pinging the model with an empty attachment the model would
    /// gladly fabricate content for.
    /// </summary>
    private async void AttachRevitWarnings_Click(object sender, RoutedEventArgs e)
    {
        DismissAttachViewPopup();

        try
        {
            var att = await RevitContextAttach.AttachActiveWarningsAsync().ConfigureAwait(true);
            if (att == null)
            {
                VelmetixConfirmDialog.ShowInfo(
                    "VELMETIX Tools — Pilot Chat",
                    "No active warnings",
                    "The document has no warnings to attach — nothing for the assistant to look at on this front.",
                    VelmetixConfirmIntent.Info,
                    GetRevitOwnerHandle());
                return;
            }
            TryEnqueueRevitContextAttachment(att);
        }
        catch (Exception ex)
        {
            PilotLog.Error("AttachRevitWarnings_Click failed.", ex);
            VelmetixConfirmDialog.ShowInfo(
                "VELMETIX Tools — Pilot Chat",
                "Couldn't read the document warnings",
                "Pilot Chat couldn't access the active document. Make sure Revit isn't showing a modal dialog, then try again.",
                VelmetixConfirmIntent.Warning,
                GetRevitOwnerHandle());
        }
    }

    /// <summary>
    /// Shared add-to-stack handler for every Revit-context attach
    /// option. Re-uses the per-model caps from
    /// <see cref="AttachmentStore.CanAddAttachment"/> so a vision-
    /// incapable provider gets the same friendly cap warning, instead
    /// of silently shipping a PNG that the model will silently
    /// ignore.
    /// </summary>
    private void TryEnqueueRevitContextAttachment(LlmAttachment att)
    {
        if (att == null) return;

        var entry = GetActiveModelEntry();
        // If no model is active, every capability counts as false, so image and PDF attachments
        // are refused by the cap check.
        var supportsImages = entry?.SupportsImages == true;
        var supportsPdf = entry?.SupportsPdf == true;

        // The Revit context paths use the attachment's own SizeBytes for the cap; the file path
        // below computes the same value as estimatedBytes.
        var (allowed, reason) = AttachmentStore.CanAddAttachment(
            _pendingAttachments, att.Kind, att.SizeBytes,
            supportsImages, supportsPdf);

        if (!allowed)
        {
            ShowAttachStatus(reason);
            return;
        }

        AddPendingAttachment(att);
    }

    private void AttachChipPreview_MouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Only a left click opens the preview.
            if (e.ChangedButton != MouseButton.Left) return;

            // The strip honours the "click anywhere on the chip pops the
            // file" contract, but the chip's own internal close button
            // has its own handler. We double-check the source isn't
            // downstream of a button to avoid eating the remove click.
            var src = e.OriginalSource as DependencyObject;
            // Walks the logical parent chain from the clicked element. If any ancestor up to the
            // chip is a Button, such as the chip's remove button, the press is left to that
            // button's own handler so a remove click never also opens a preview.
            while (src != null)
            {
                if (src is System.Windows.Controls.Button) return;
                src = (src as FrameworkElement)?.Parent;
            }

            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not AttachmentChipVm vm) return;

            OpenAttachmentPreview(vm);
            e.Handled = true;
        }
        catch (Exception ex)
        {
            PilotLog.Warn("AttachChipPreview_MouseDown failed: " + ex.Message);
        }
    }

    private void OpenAttachmentPreview(AttachmentChipVm vm)
    {
        if (vm == null) return;

        try
        {
            // All previews share one fixed temp folder and are named from the label. Previewing
            // two attachments with the same label and extension overwrites the first file.
            var dir = Path.Combine(Path.GetTempPath(), "PelveRio", "PilotChat", "preview");
            Directory.CreateDirectory(dir);

            var safeName = SanitizeFileName(vm.Label ?? "attachment");
            var baseName = Path.GetFileNameWithoutExtension(safeName);
            // A label made only of an extension, such as ".png", leaves no base name, so the Id is
            // used instead.
            if (string.IsNullOrEmpty(baseName)) baseName = vm.Id ?? "attachment";
            var ext = vm.Extension;
            if (string.IsNullOrEmpty(ext)) ext = Path.GetExtension(safeName);
            // The extension comes first from the chip, then from the label, and otherwise ".bin",
            // which the shell usually can't open with a useful viewer.
            if (string.IsNullOrEmpty(ext)) ext = ".bin";

            var path = Path.Combine(dir, baseName + ext);

            if (vm.Kind == LlmAttachmentKind.Text && !string.IsNullOrEmpty(vm.TextContent))
            {
                // The text is written with a UTF-8 byte-order mark, so Windows apps that guess the
                // encoding show non-ASCII characters correctly.
                File.WriteAllText(path, vm.TextContent, new System.Text.UTF8Encoding(true));
            }
            else if (vm.Data != null && vm.Data.Length > 0)
            {
                File.WriteAllBytes(path, vm.Data);
            }
            else
            {
                PilotLog.Warn("OpenAttachmentPreview: no payload for label=" + (vm.Label ?? "?"));
                return;
            }

            // UseShellExecute lets Windows open the file with whatever app is registered for its
            // extension. Without it, .NET would try to run the file as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            PilotLog.Warn("OpenAttachmentPreview failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Strip OS-illegal filename characters from a LLM-supplied label so
    /// the temp file path is safe to open with the shell.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "attachment";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        return sb.ToString();
    }

    private void AttachChipRemove_Click(object sender, RoutedEventArgs e)
    {
        // Prevent the chip-click handler from also firing on this
        // button (we're still inside the parent Border's MouseDown
        // bubble).
        e.Handled = true;
        try
        {
            if (sender is not Button btn) return;
            var id = btn.Tag as string;
            if (id == null) return;
            RemovePendingAttachment(id);
        }
        catch { }
    }

    private void InputRow_DragEnter(object sender, DragEventArgs e)
    {
        if (DragHasAcceptableFile(e))
        {
            e.Effects = DragDropEffects.Copy;
            if (DragOverlay != null) DragOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void InputRow_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = DragHasAcceptableFile(e) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void InputRow_DragLeave(object sender, DragEventArgs e)
    {
        // Hidden rather than Collapsed, so the overlay keeps its space in the layout and the input
        // row does not jump when the overlay goes away.
        if (DragOverlay != null) DragOverlay.Visibility = Visibility.Hidden;
    }

    private void InputRow_Drop(object sender, DragEventArgs e)
    {
        try
        {
            if (DragOverlay != null) DragOverlay.Visibility = Visibility.Hidden;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null) return;

            // Each path is checked and capped on its own, so one bad file in a multi-file drop
            // does not block the rest.
            foreach (var path in paths)
                TryAddAttachmentFromFile(path);

            e.Handled = true;
        }
        catch (Exception ex)
        {
            PilotLog.Error("InputRow_Drop failed.", ex);
        }
    }

    private static bool DragHasAcceptableFile(DragEventArgs e)
    {
        try
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return false;
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) return false;
            foreach (var p in paths)
            {
                // Returns true if even one dropped file has a supported kind, so a mixed drop
                // still shows the copy cursor.
                if (AttachmentStore.GuessKindForFile(p) != null) return true;
            }
            return false;
        }
        catch { return false; }
    }

    // ==================================================================
    //  Attachments — preview-level drag/drop + Ctrl+V image paste
    //  (the chip sink only fires on the input row; users naturally
    //  drop files anywhere in the chat pane and expect them to land
    //  in the input box as attachments rather than into the text).
    // ==================================================================
    /// <summary>
    /// Catches drag-over events at the input box's preview layer.
    /// We accept the gesture if at least one dropped file is an
    /// attachable kind — otherwise the event is left alone so plain
    /// text drags keep their default behaviour.
    /// </summary>
    private void InputBox_PreviewDragOver(object sender, DragEventArgs e)
    {
        try
        {
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            // When no dropped file is attachable, the event is not marked handled, so the TextBox
            // keeps its usual text-drop behaviour.
            if (!AnyDroppedFileSupported(paths)) return;
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
        catch { }
    }

    /// <summary>
    /// Drop handler — funnels every supported file through
    /// <see cref="TryAddAttachmentFromFile"/> so the chip stack and
    /// the model cap behave the same as the paperclip flow.
    /// </summary>
    private void InputBox_PreviewDrop(object sender, DragEventArgs e)
    {
        try
        {
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) return;

            bool any = false;
            foreach (var p in paths)
            {
                // Files of an unsupported kind are skipped silently here. The paperclip and
                // input-row paths instead show an "Unsupported file type" message for them.
                if (AttachmentStore.GuessKindForFile(p) == null) continue;
                TryAddAttachmentFromFile(p);
                any = true;
            }
            // Only swallow the event if at least one file got absorbed
            // as an attachment. This keeps the InputBox's default text-
            // drop behavior intact when the user drags plain text.
            if (any) e.Handled = true;
        }
        catch (Exception ex)
        {
            PilotLog.Error("InputBox_PreviewDrop failed.", ex);
        }
    }

    private static bool AnyDroppedFileSupported(string[] paths)
    {
        if (paths == null) return false;
        foreach (var p in paths)
            if (AttachmentStore.GuessKindForFile(p) != null) return true;
        return false;
    }

    /// <summary>
    /// Reads a path off disk, builds an <see cref="LlmAttachment"/>
    /// via the right builder, and pushes it onto the stack via
    /// <see cref="AddPendingAttachment"/>. Surfaces an inline status
    /// message instead of throwing on any failure path.
    /// </summary>
    private void TryAddAttachmentFromFile(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            var kind = AttachmentStore.GuessKindForFile(path);
            if (kind == null)
            {
                ShowAttachStatus("Unsupported file type: " + Path.GetFileName(path));
                return;
            }

            var fi = new FileInfo(path);
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // xlsx and docx are classed as Text but are read by their own builders, not as raw
            // text. Here that only exempts them from the 1 MB on-disk cap below.
            bool isBinaryDoc = ext == ".xlsx" || ext == ".docx";

            // Text files are capped at 1 MB on disk, but Excel/Word
            // workbooks are compressed containers, so the on-disk gate
            // is skipped for those.
            if (kind == LlmAttachmentKind.Text && !isBinaryDoc && fi.Length > 1024 * 1024)
            {
                ShowAttachStatus($"Text file too large (cap 1 MB): {fi.Name}");
                return;
            }

            LlmAttachment att;
            long estimatedBytes;
            switch (kind.Value)
            {
                case LlmAttachmentKind.Image:
                {
                    var bytes = File.ReadAllBytes(path);
                    att = AttachmentStore.BuildImage(bytes, fi.Name, AttachmentStore.GuessMimeForFile(path));
                    estimatedBytes = att.SizeBytes;
                    break;
                }
                case LlmAttachmentKind.Pdf:
                {
                    var bytes = File.ReadAllBytes(path);
                    att = AttachmentStore.BuildPdf(bytes, fi.Name);
                    estimatedBytes = att.SizeBytes;
                    break;
                }
                default:
                {
                    if (ext == ".xlsx")
                    {
                        // Extracted to text so the model doesn't get a
                        // binary blob it cannot read.
                        att = AttachmentStore.BuildExcel(path);
                    }
                    else if (ext == ".docx")
                    {
                        att = AttachmentStore.BuildWord(path);
                    }
                    else
                    {
                        var text = File.ReadAllText(path);
                        att = AttachmentStore.BuildText(text, fi.Name, AttachmentStore.GuessMimeForFile(path));
                    }
                    // The Excel, Word and text builders can return null when a file can't be read.
                    // Image and PDF builds are not checked for null here.
                    if (att == null)
                    {
                        ShowAttachStatus("Couldn't read " + fi.Name + " — file may be corrupt or password-protected.");
                        return;
                    }
                    estimatedBytes = att.SizeBytes;
                    break;
                }
            }

            var entry = GetActiveModelEntry();
            var supportsImages = entry?.SupportsImages == true;
            var supportsPdf = entry?.SupportsPdf == true;

            // The size passed to the cap is the built attachment's SizeBytes, not the file length.
            // For xlsx and docx that is the extracted text, not the compressed container.
            var (allowed, reason) = AttachmentStore.CanAddAttachment(
                _pendingAttachments, att.Kind, estimatedBytes,
                supportsImages, supportsPdf);
            if (!allowed)
            {
                ShowAttachStatus(reason);
                return;
            }

            AddPendingAttachment(att);
        }
        catch (Exception ex)
        {
            PilotLog.Error("TryAddAttachmentFromFile failed for path=" + path, ex);
        }
    }

    /// <summary>
    /// Reads the system clipboard's image (if any), encodes it as a
    /// PNG, and stores it in _pendingAttachments so the next user
    /// message carries the screenshot. Used by the InputBox's
    /// KeyDown handler so plain Ctrl+V with only an image in the
    /// clipboard becomes an attachment instead of an empty paste.
    /// </summary>
    private bool TryHandleClipboardImagePaste()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsImage()) return false;
            var entry = GetActiveModelEntry();
            // Returns true even when the image is refused, so the caller treats the paste as
            // handled and does not fall back to a normal paste. false means there was no image to
            // take, or reading it failed.
            if (entry == null || !entry.SupportsImages)
            {
                ShowAttachStatus("Current provider/model doesn't support image input.");
                return true;
            }
            var bitmap = System.Windows.Clipboard.GetImage();
            // ContainsImage can be true while GetImage still returns null; that case falls through
            // to a normal paste.
            if (bitmap == null) return false;

            byte[] pngBytes;
            using (var ms = new MemoryStream())
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmap));
                enc.Save(ms);
                pngBytes = ms.ToArray();
            }

            // The label uses a seconds-resolution timestamp, so two pastes within the same second
            // get the same label. Chips are still told apart by attachment Id.
            var label = "clipboard-" + DateTime.Now.ToString("HHmmss") + ".png";
            var att = AttachmentStore.BuildImage(pngBytes, label, "image/png");

            var (allowed, reason) = AttachmentStore.CanAddAttachment(
                _pendingAttachments,
                att.Kind,
                att.SizeBytes,
                entry.SupportsImages,
                entry.SupportsPdf);
            if (!allowed)
            {
                ShowAttachStatus(reason);
                return true;
            }

            AddPendingAttachment(att);
            return true;
        }
        catch (Exception ex)
        {
            PilotLog.Error("TryHandleClipboardImagePaste failed.", ex);
            return false;
        }
    }

    private void AddPendingAttachment(LlmAttachment att)
    {
        if (att == null) return;
        // The attachment and its chip are always added together; RemovePendingAttachment and
        // ConsumePendingAttachments rely on both collections holding the same ids.
        _pendingAttachments.Add(att);
        _attachChips.Add(AttachmentChipVm.From(att));
        RefreshAttachStripVisibility();
    }

    private void RemovePendingAttachment(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        // The attachment list and the chip collection are matched by Id and kept in step. Chips
        // are removed from the end backwards so RemoveAt does not shift the indexes still to be
        // visited.
        _pendingAttachments.RemoveAll(a => a != null && a.Id == id);
        for (int i = _attachChips.Count - 1; i >= 0; i--)
        {
            if (_attachChips[i]?.Id == id) _attachChips.RemoveAt(i);
        }
        RefreshAttachStripVisibility();
    }

    private void RefreshAttachStripVisibility()
    {
        if (AttachChipStrip == null) return;
        AttachChipStrip.Visibility = _attachChips.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    internal List<LlmAttachment> ConsumePendingAttachments()
    {
        // Returns null rather than an empty list when nothing is pending, so callers must check
        // for null. Otherwise the caller gets a copy, and the pending list and chips are cleared
        // so the same attachments are never sent twice.
        if (_pendingAttachments.Count == 0) return null;
        var snapshot = new List<LlmAttachment>(_pendingAttachments);
        _pendingAttachments.Clear();
        _attachChips.Clear();
        RefreshAttachStripVisibility();
        return snapshot;
    }

    /// <summary>
    /// Re-renders the two-scope memory tab. The "general" and "project"
    /// lists bind once on first refresh; later refreshes refill the
    /// bound collections.
    ///
    /// The active search query is captured from <c>MemorySearchBox</c>
    /// at the time of the call; MemoryItemMatchesQuery does a
    /// case-insensitive substring match on the item's text.
    /// </summary>
    private void RefreshMemoryTab()
    {
        try
        {
            if (!_memoryListsBound)
            {
                if (GeneralMemoryList != null) GeneralMemoryList.ItemsSource = _generalMemoryVms;
                if (ProjectMemoryList != null) ProjectMemoryList.ItemsSource = _projectMemoryVms;
                _memoryListsBound = true;
            }

            // The query is trimmed, so a search box holding only spaces shows every item.
            var query = (MemorySearchBox?.Text ?? "").Trim();

            // Rebuild both collections from scratch. The clear-them-
            // and-re-add shape (instead of an in-place diff) is fine
            // for the small item counts users actually carry; it keeps
            // the code trivial.
            _generalMemoryVms.Clear();
            foreach (var item in MemoryStore.Instance.GetGeneral())
            {
                if (!MemoryItemMatchesQuery(item, query)) continue;
                var vm = MemoryItemVm.From(item);
                if (vm != null) _generalMemoryVms.Add(vm);
            }

            var projectId = CurrentMemoryProjectId();
            _projectMemoryVms.Clear();
            // With no project on the current conversation, the project list stays empty and the
            // store is not queried.
            if (!string.IsNullOrEmpty(projectId))
            {
                foreach (var item in MemoryStore.Instance.GetForProject(projectId))
                {
                    if (!MemoryItemMatchesQuery(item, query)) continue;
                    var vm = MemoryItemVm.From(item);
                    if (vm != null) _projectMemoryVms.Add(vm);
                }
            }

            ApplyMemoryEmptyStates(projectId);
            UpdateMemoryCountBadge();
        }
        catch (Exception ex)
        {
            PilotLog.Warn("RefreshMemoryTab failed: " + ex.Message);
        }
    }

    private void MemorySearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        try { RefreshMemoryTab(); } catch { }
    }

    private static bool MemoryItemMatchesQuery(MemoryItem item, string query)
    {
        // An empty query matches everything, including items with no text. A non-empty query never
        // matches an item without text.
        if (string.IsNullOrEmpty(query)) return true;
        if (item == null || string.IsNullOrEmpty(item.Text)) return false;
        return item.Text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Toggles the two empty-state hints under the memory tab. The
    /// general section is always reachable (general memory is
    /// available in any project context); the project section is
    /// disabled when the chat has no resolvable project so the user
    /// gets a clear hint to file the chat first.
    /// </summary>
    private void ApplyMemoryEmptyStates(string projectId)
    {
        try
        {
            if (GeneralEmptyHint != null)
                GeneralEmptyHint.Visibility = _generalMemoryVms.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var projectName = string.IsNullOrEmpty(projectId) ? null : ProjectStore.Instance.ResolveName(projectId);
            // A project id whose name can't be resolved is treated the same as having no project:
            // the add button is disabled and the "file this chat" hint is shown.
            var hasProject = !string.IsNullOrEmpty(projectName);

            if (ProjectSectionLabel != null)
            {
                ProjectSectionLabel.Text = hasProject
                    ? "Project · " + projectName
                    : "Project";
            }
            if (ProjectEmptyHint != null)
            {
                if (!hasProject)
                {
                    ProjectEmptyHint.Text = "File this chat in a project to give it memory";
                    ProjectEmptyHint.Visibility = Visibility.Visible;
                }
                else if (_projectMemoryVms.Count == 0)
                {
                    ProjectEmptyHint.Text = "No project memory yet";
                    ProjectEmptyHint.Visibility = Visibility.Visible;
                }
                else
                {
                    ProjectEmptyHint.Visibility = Visibility.Collapsed;
                }
            }
            if (AddProjectMemoryBtn != null)
                AddProjectMemoryBtn.IsEnabled = hasProject;
        }
        catch { }
    }

    private string CurrentMemoryProjectId()
    {
        return _orchestrator?.CurrentConversation?.ProjectId;
    }

    /// <summary>
    /// Updates the "N active facts" count badge in the memory header.
    /// Only counts ENABLED items so the user gets feedback that the
    /// fact they just toggled off is no longer making it into the
    /// prompt.
    /// </summary>
    private void UpdateMemoryCountBadge()
    {
        try
        {
            if (MemoryCountBadge == null) return;
            int active = 0;
            // Only enabled items in the filtered lists are counted, so an active search lowers the
            // badge to the facts that match.
            foreach (var vm in _generalMemoryVms) if (vm != null && vm.Enabled) active++;
            foreach (var vm in _projectMemoryVms) if (vm != null && vm.Enabled) active++;
            MemoryCountBadge.Text = active switch
            {
                0 => "",
                1 => "1 active fact",
                _ => active + " active facts"
            };
        }
        catch { }
    }

    /// <summary>
    /// "+" button for general memory — inserts an empty item at the
    /// end of the list, switches that row into edit mode, focuses the
    /// inline TextBox.
    /// </summary>
    private void AddGeneralMemory_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The item is created in the store with empty text before the user types anything. If
            // the user then commits or clicks away with nothing typed, CommitMemoryEdit deletes
            // it, so an abandoned add leaves no empty fact behind.
            var item = MemoryStore.Instance.AddGeneral("");
            if (item == null) return;
            var vm = MemoryItemVm.From(item);
            if (vm == null) return;
            vm.IsEditing = true;
            vm.EditText = "";
            _generalMemoryVms.Add(vm);
            ApplyMemoryEmptyStates(CurrentMemoryProjectId());
            // Defer focus until the row's TextBox has been laid out.
            Dispatcher.BeginInvoke(new Action(() => FocusEditorForId(vm.Id)),
                System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            PilotLog.Error("AddGeneralMemory_Click failed.", ex);
        }
    }

    private void AddProjectMemory_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var projectId = CurrentMemoryProjectId();
            // Does nothing when there is no project; the button is normally disabled by
            // ApplyMemoryEmptyStates in that case.
            if (string.IsNullOrEmpty(projectId)) return;
            var item = MemoryStore.Instance.AddProject("", projectId);
            if (item == null) return;
            var vm = MemoryItemVm.From(item);
            if (vm == null) return;
            vm.IsEditing = true;
            vm.EditText = "";
            _projectMemoryVms.Add(vm);
            ApplyMemoryEmptyStates(projectId);
            Dispatcher.BeginInvoke(new Action(() => FocusEditorForId(vm.Id)),
                System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            PilotLog.Error("AddProjectMemory_Click failed.", ex);
        }
    }

    /// <summary>
    /// Edit pencil on a hover-revealed row action. Flips the row into
    /// inline edit mode and focuses the editor.
    /// </summary>
    private void MemoryEdit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Button btn) return;
            if (btn.Tag is not string id) return;
            var vm = FindMemoryVm(id);
            if (vm == null) return;
            // The editor starts from the current text, so committing unchanged text writes nothing
            // to the store.
            vm.EditText = vm.Text;
            vm.IsEditing = true;
            Dispatcher.BeginInvoke(new Action(() => FocusEditorForId(id)),
                System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            PilotLog.Error("MemoryEdit_Click failed.", ex);
        }
    }

    /// <summary>
    /// Inline-editor KeyDown — Enter commits, Escape cancels.
    /// </summary>
    private void MemoryEditBox_KeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            if (sender is not TextBox tb) return;
            if (tb.Tag is not string id) return;
            // Shift+Enter is left to the TextBox so a fact can span several lines; only a bare
            // Enter commits.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                CommitMemoryEdit(id);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CancelMemoryEdit(id);
            }
        }
        catch { }
    }

    /// <summary>Click-away = same shape as Enter (commit). Matches the
    /// pattern users expect from a small inline rename widget.</summary>
    private void MemoryEditBox_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clicking away commits, and so does the LostFocus that follows an Enter commit.
            // CommitMemoryEdit must stay safe to call twice for the same id.
            if (sender is not TextBox tb) return;
            if (tb.Tag is not string id) return;
            CommitMemoryEdit(id);
        }
        catch { }
    }

    private void CommitMemoryEdit(string id)
    {
        var vm = FindMemoryVm(id);
        if (vm == null) return;
        // Text is trimmed before both checks, so whitespace-only input counts as empty and deletes
        // the row, and a change in surrounding spaces alone is not written back.
        var newText = (vm.EditText ?? "").Trim();

        if (string.IsNullOrEmpty(newText))
        {
            // Empty text = delete the row.
            MemoryStore.Instance.Delete(id);
            RemoveVmFromCollections(id);
            ApplyMemoryEmptyStates(CurrentMemoryProjectId());
            // An emptied row is deleted outright, so both empty hints and the badge must be
            // recomputed here; the non-empty path below only needs the badge.
            UpdateMemoryCountBadge();
            return;
        }

        // The store is written only when the trimmed text differs, so Enter followed by LostFocus
        // on the same row does not write twice; the second call finds the text unchanged.
        if (newText != vm.Text)
        {
            MemoryStore.Instance.UpdateText(id, newText);
            vm.Text = newText;
        }
        vm.IsEditing = false;
        UpdateMemoryCountBadge();
    }
}
