using PelveRio.AcadConnector.Protocol;

namespace PelveRio.AIConnector.Core
{
    /// <summary>
    /// AutoCAD build's host facts for the shared chat pane (002's PilotAppHost is the Revit add-in's
    /// server host): the tools the chat offers are the plug-in's own registry.
    /// </summary>
    internal static class PilotAppHost
    {
        public static ToolRegistry? ToolRegistry => PelveRio.PilotChat.Llm.ToolDispatcher.Registry;
    }
}
