using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PelveRio.AIConnector.Core;
using PelveRio.PilotChat.Llm;

namespace PelveRio.PilotChat.Chat
{
    /// <summary>
    /// Builds the attachments a user turn carries (image, PDF, text, and Word / Excel read as
    /// markdown text), checks them against the active model's caps, and keeps their bytes in a
    /// per-conversation cache folder so a reloaded conversation can still send them.
    /// </summary>
    internal static class AttachmentStore
    {
        private const string SubFolder = "attachments";
        private const int MaxAttachmentsPerMessage = 5;
        private const long MaxImageBytes = 5L * 1024 * 1024;
        private const long MaxPdfBytes = 20L * 1024 * 1024;
        private const long MaxTextBytes = 1024L * 1024;

        private static readonly Dictionary<string, string> ImageMimes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
            [".gif"] = "image/gif", [".webp"] = "image/webp",
        };

        private static readonly Dictionary<string, string> TextMimes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".txt"] = "text/plain", [".md"] = "text/markdown", [".csv"] = "text/csv", [".json"] = "application/json",
            [".xml"] = "application/xml", [".log"] = "text/plain", [".cs"] = "text/plain", [".py"] = "text/plain",
            [".xlsx"] = "text/markdown", [".docx"] = "text/markdown",
        };

        public static LlmAttachmentKind? GuessKindForFile(string path)
        {
            var ext = Path.GetExtension(path ?? "");
            if (ImageMimes.ContainsKey(ext)) return LlmAttachmentKind.Image;
            if (string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase)) return LlmAttachmentKind.Pdf;
            if (TextMimes.ContainsKey(ext)) return LlmAttachmentKind.Text;
            return null;
        }

        public static string GuessMimeForFile(string path)
        {
            var ext = Path.GetExtension(path ?? "");
            if (ImageMimes.TryGetValue(ext, out var mime) || TextMimes.TryGetValue(ext, out mime)) return mime;
            if (string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase)) return "application/pdf";
            return "application/octet-stream";
        }

        /// <summary>
        /// Whether one more attachment of this kind and size may join the pending ones; the reason
        /// is the message shown to the user when it may not.
        /// </summary>
        public static (bool allowed, string reason) CanAddAttachment(
            IList<LlmAttachment> pending, LlmAttachmentKind kind, long sizeBytes, bool supportsImages, bool supportsPdf)
        {
            if (pending != null && pending.Count >= MaxAttachmentsPerMessage)
                return (false, $"Up to {MaxAttachmentsPerMessage} attachments per message.");
            switch (kind)
            {
                case LlmAttachmentKind.Image:
                    if (!supportsImages) return (false, "The selected model can't read images. Pick another model in Settings.");
                    if (sizeBytes > MaxImageBytes) return (false, "Image too large (cap 5 MB).");
                    break;
                case LlmAttachmentKind.Pdf:
                    if (!supportsPdf) return (false, "The selected model can't read PDFs. Pick another model in Settings.");
                    if (sizeBytes > MaxPdfBytes) return (false, "PDF too large (cap 20 MB).");
                    break;
                default:
                    if (sizeBytes > MaxTextBytes) return (false, "Text too large (cap 1 MB).");
                    break;
            }
            return (true, null);
        }

        public static LlmAttachment BuildImage(byte[] bytes, string label, string mimeType)
        {
            return New(LlmAttachmentKind.Image, string.IsNullOrEmpty(mimeType) ? "image/png" : mimeType, label, bytes, null);
        }

        public static LlmAttachment BuildPdf(byte[] bytes, string label)
        {
            return New(LlmAttachmentKind.Pdf, "application/pdf", label, bytes, null);
        }

        public static LlmAttachment BuildText(string text, string label, string mimeType)
        {
            if (text == null) return null;
            return New(LlmAttachmentKind.Text, string.IsNullOrEmpty(mimeType) ? "text/plain" : mimeType, label,
                Encoding.UTF8.GetBytes(text), text);
        }

        /// <summary>Word document as markdown text; null when it can't be read.</summary>
        public static LlmAttachment BuildWord(string path)
        {
            try { return BuildText(WordToMarkdown.Convert(path), Path.GetFileName(path), "text/markdown"); }
            catch (Exception ex)
            {
                PilotLog.Warn($"AttachmentStore.BuildWord failed for {path}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Excel workbook as markdown tables; null when it can't be read.</summary>
        public static LlmAttachment BuildExcel(string path)
        {
            try { return BuildText(ExcelToMarkdown.Convert(path), Path.GetFileName(path), "text/markdown"); }
            catch (Exception ex)
            {
                PilotLog.Warn($"AttachmentStore.BuildExcel failed for {path}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Writes the bytes to the conversation's cache folder and records the path.</summary>
        public static void PersistAttachment(string conversationId, LlmAttachment att)
        {
            if (att?.Data == null || string.IsNullOrEmpty(conversationId)) return;
            try
            {
                var dir = Path.Combine(PilotConfiguration.GetConfigDirectory(), SubFolder, conversationId);
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, att.Id + ".bin");
                File.WriteAllBytes(path, att.Data);
                att.CachePath = path;
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"AttachmentStore.PersistAttachment({att.Id}) failed: {ex.Message}");
            }
        }

        /// <summary>Reads the cached bytes back onto a reloaded attachment.</summary>
        public static void ReloadBytes(string conversationId, LlmAttachment att)
        {
            if (att == null || att.Data != null || string.IsNullOrEmpty(att.CachePath)) return;
            try
            {
                if (File.Exists(att.CachePath)) att.Data = File.ReadAllBytes(att.CachePath);
            }
            catch (Exception ex)
            {
                PilotLog.Warn($"AttachmentStore.ReloadBytes({att.Id}) failed: {ex.Message}");
            }
        }

        public static void DeleteConversationCache(string conversationId)
        {
            if (string.IsNullOrEmpty(conversationId)) return;
            var dir = Path.Combine(PilotConfiguration.GetConfigDirectory(), SubFolder, conversationId);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private static LlmAttachment New(LlmAttachmentKind kind, string mimeType, string label, byte[] data, string text)
        {
            return new LlmAttachment
            {
                Id = Guid.NewGuid().ToString("N"),
                Kind = kind,
                MimeType = mimeType,
                SourceLabel = label,
                SizeBytes = data?.LongLength ?? 0,
                Data = data,
                TextContent = text,
            };
        }
    }
}
