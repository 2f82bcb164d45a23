using System.Text;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using PelveRio.AcadConnector.Core;
using PelveRio.PilotChat.Llm;

namespace PelveRio.PilotChat.Chat
{
    /// <summary>
    /// AutoCAD build's host-context attachments for the shared chat pane (the pane names the class
    /// after the Revit host). A drawing has no view-image export and no warnings list here, so
    /// those two give null, which the pane reports as nothing to attach; the selection is listed.
    /// </summary>
    internal static class RevitContextAttach
    {
        public static Task<LlmAttachment> AttachCurrentViewAsImageAsync() => Task.FromResult<LlmAttachment>(null);

        public static Task<LlmAttachment> AttachActiveWarningsAsync() => Task.FromResult<LlmAttachment>(null);

        /// <summary>The pickfirst selection as CSV: handle, type, layer. Null when nothing is selected.</summary>
        public static async Task<LlmAttachment> AttachSelectionInfoAsync()
        {
            var payload = (string)await AcadApiBridge.InvokeAsync(doc =>
            {
                var r = doc.Editor.SelectImplied();
                if (r.Status != PromptStatus.OK || r.Value == null || r.Value.Count == 0) return null;
                var sb = new StringBuilder("handle,type,layer\n");
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in r.Value.GetObjectIds())
                        if (tr.GetObject(id, OpenMode.ForRead) is Entity e)
                            sb.Append(e.Handle).Append(',').Append(e.GetType().Name).Append(',').Append(e.Layer).Append('\n');
                    tr.Commit();
                }
                return sb.ToString();
            }).ConfigureAwait(true);
            return string.IsNullOrEmpty(payload) ? null : AttachmentStore.BuildText(payload, "selection.csv", "text/csv");
        }
    }
}
