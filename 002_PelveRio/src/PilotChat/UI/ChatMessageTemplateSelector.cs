/*
 * Picks the WPF data template for each chat row from the row view model's turn kind, using the
 * four template properties assigned by whoever declares the selector. Items that are not
 * ChatMessageViewModel get null, which leaves WPF to its default choice, and a template property
 * left unset also yields null for its kind.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelveRio.PilotChat.UI
{
    /// <summary>
    /// 依訊息種類挑模板（user / assistant / tool result / system），其餘種類用 assistant 模板。
    /// </summary>
    internal sealed class ChatMessageTemplateSelector : DataTemplateSelector
    {
        public DataTemplate UserTemplate       { get; set; }
        public DataTemplate AssistantTemplate  { get; set; }
        public DataTemplate ToolResultTemplate { get; set; }
        public DataTemplate SystemTemplate     { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (!(item is ChatMessageViewModel vm)) return null;
            switch (vm.Kind)
            {
                case Chat.ChatTurnKind.User:        return UserTemplate;
                case Chat.ChatTurnKind.Assistant:   return AssistantTemplate;
                case Chat.ChatTurnKind.ToolResult:  return ToolResultTemplate;
                case Chat.ChatTurnKind.System:      return SystemTemplate;
                default:                            return AssistantTemplate;
            }
        }
    }
}
