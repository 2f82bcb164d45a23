/*
 * Builds the history panel's context menus, inline title editing, project filter and conversation
 * export for a partial chat pane, all working through two shared stores: the conversation store on
 * the app object and the project store singleton. Menu items are built in code, with styles
 * applied when the resources exist. Each action closes over a conversation or project id rather
 * than a row, reloads from the store, saves, copies the change onto the on-screen conversation
 * when the ids match, and then calls RefreshHistoryList. Fields shared across the partial class,
 * such as the suppress flags, the collapsed-group set, the active project filter and the clear-all
 * arm time, keep handlers from reacting to changes the code makes itself. Destructive actions need
 * a second click on the same control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Primitives = System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using PelveRio.AIConnector;
using PelveRio.AIConnector.Core;
using PelveRio.Common.UI;
using PelveRio.PilotChat.Chat;
using PelveRio.PilotChat.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelveRio.PilotChat.UI
{
    public partial class ChatPane : UserControl
    {
        /// <summary>
        /// Maps a group header label back to a project. It returns null for an empty label and for
        /// the no-project group. Otherwise it returns the first project whose name matches,
        /// ignoring case under the current culture, with a missing Name counted as empty. A store
        /// failure also yields null, so callers cannot tell "no project" from an error.
        /// </summary>
        private static ChatProject ResolveProjectByLabel(string label)
        {
            if (string.IsNullOrEmpty(label)) return null;
            if (string.Equals(label, NoProjectGroupLabel, StringComparison.Ordinal)) return null;
            try
            {
                return ProjectStore.Instance.ListAll()
                    .FirstOrDefault(p => string.Equals(p.Name ?? "", label, StringComparison.CurrentCultureIgnoreCase));
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs as each group's toggle loads. It reloads the collapsed set first, then checks the
        /// button (expanded) unless the label in its Tag is in that set.
        /// </summary>
        private void HistoryGroupToggle_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadCollapsedGroups();
                if (!(sender is Primitives.ToggleButton tb)) return;
                string label = ((FrameworkElement)tb).Tag as string;
                if (tb == null || string.IsNullOrEmpty(label)) return;
                // The flag makes HistoryGroupToggle_Toggled return at once, so setting the initial
                // state does not rewrite and save settings for every header as it appears.
                _suppressGroupToggle = true;
                tb.IsChecked = !_collapsedGroups.Contains(label);
                _suppressGroupToggle = false;
            }
            catch (Exception ex)
            {
                // The flag is cleared on failure too, because if it stayed set every later user
                // toggle would be ignored.
                _suppressGroupToggle = false;
                PilotLog.Warn("HistoryGroupToggle_Loaded: " + ex.Message);
            }
        }

        /// <summary>
        /// Checked means expanded: checking removes the label from the collapsed set and unchecking
        /// adds it. The whole set is written to settings and saved on each change, so the state
        /// survives a restart.
        /// </summary>
        private void HistoryGroupToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_suppressGroupToggle) return;
            try
            {
                if (!(sender is Primitives.ToggleButton tb)) return;
                string label = ((FrameworkElement)tb).Tag as string;
                if (tb == null || string.IsNullOrEmpty(label)) return;
                if (tb.IsChecked == true) _collapsedGroups.Remove(label);
                else _collapsedGroups.Add(label);
                var s = PilotChatApp.Settings;
                if (s != null)
                {
                    s.CollapsedHistoryGroups = _collapsedGroups.ToList();
                    s.Save();
                }
            }
            catch (Exception ex) { PilotLog.Warn("HistoryGroupToggle_Toggled: " + ex.Message); }
        }

        // Right-click a project HEADER in the history list → project-folder menu.
        private void HistoryGroupHeader_RightClick(object sender, MouseButtonEventArgs e)
        {
            // The event is marked handled before any check so the click never bubbles to an outer
            // handler, even when no menu ends up shown.
            e.Handled = true;
            try
            {
                if (!(sender is FrameworkElement fe) || !(fe.Tag is string label) || string.IsNullOrEmpty(label)) return;
                if (string.Equals(label, NoProjectGroupLabel, StringComparison.Ordinal)) return;
                // Uses the same case-insensitive name match as ResolveProjectByLabel, so if two
                // names differ only in case, the first listed wins. Only the id is captured below,
                // so the actions still find the project if it is renamed while the menu is open.
                var p = ProjectStore.Instance.ListAll().FirstOrDefault(
                    x => string.Equals(x.Name ?? "", label, StringComparison.CurrentCultureIgnoreCase));
                if (p == null) return;
                string pid = p.Id;
                var menu = new ContextMenu { PlacementTarget = fe, Placement = Primitives.PlacementMode.MousePoint };
                if (TryFindResource("VelmetixContextMenu") is Style menuStyle) menu.Style = menuStyle;

                menu.Items.Add(MenuAction("New chat in this project", () => BeginNewChat(pid)));
                menu.Items.Add(MenuSeparator());
                menu.Items.Add(MenuAction("Rename project", () => RenameProjectFlow(pid)));
                // Created with no click action so the handler below can run a two-step confirm.
                // Because `armed` is local to this call, each opening of the menu starts unarmed.
                var del = MenuAction("Delete project", null);
                del.StaysOpenOnClick = true;
                bool armed = false;
                del.Click += (s, _) =>
                {
                    if (!armed)
                    {
                        // The first click only relabels and recolors the item. StaysOpenOnClick
                        // keeps the menu up so the second click can land on the same item.
                        armed = true;
                        del.Header = "Click again — conversations are kept";
                        del.Foreground = new SolidColorBrush(Color.FromRgb(214, 69, 69));
                        return;
                    }
                    menu.IsOpen = false;
                    // DeleteProjectFlow unassigns the project's conversations before removing it,
                    // which is what the relabelled item promises.
                    DeleteProjectFlow(pid);
                };
                menu.Items.Add(del);
                menu.IsOpen = true;
            }
            catch (Exception ex) { PilotLog.Warn("HistoryGroupHeader_RightClick: " + ex.Message); }
        }

        /// <summary>
        /// Builds a menu item and applies the shared item style when that resource is found. With a
        /// null action no click handler is attached; callers use this for the disabled caption and
        /// for items that add their own handler.
        /// </summary>
        private MenuItem MenuAction(string header, Action onClick)
        {
            var mi = new MenuItem { Header = header };
            if (TryFindResource("VelmetixMenuItem") is Style st) mi.Style = st;
            if (onClick != null) mi.Click += (s, e) => onClick();
            return mi;
        }

        /// <summary>
        /// Returns a separator, styled from resources when that style exists and plain otherwise.
        /// </summary>
        private Separator MenuSeparator()
        {
            var sep = new Separator();
            if (TryFindResource("VelmetixMenuSeparator") is Style st) sep.Style = st;
            return sep;
        }

        // Popup layout act bar "..." → same row menu as a right-click. History is the
        // one layout that shows row chrome, so the button is live here.
        private void HistoryRowMenu_Click(object sender, RoutedEventArgs e)
        {
            // The conversation id comes from the button's Tag, and the menu opens below the button
            // instead of at the pointer.
            e.Handled = true;
            if (!(sender is Button btn) || !(btn.Tag is string id)) return;
            ShowHistoryRowMenu(btn, id, atMouse: false);
        }

        // Right-click a history ROW → the same row menu as the "..." button.
        private void HistoryRow_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            try
            {
                // Rows are identified through their bound view model, not through a Tag.
                if (!(sender is FrameworkElement fe) || !(fe.DataContext is HistoryRowVm vm)) return;
                if (string.IsNullOrEmpty(vm.Id)) return;
                if (vm.IsEditing) return; // don't pop a menu while typing a title
                ShowHistoryRowMenu(fe, vm.Id, atMouse: true);
            }
            catch (Exception ex) { PilotLog.Warn("HistoryRow_RightClick: " + ex.Message); }
        }

        private void ShowHistoryRowMenu(FrameworkElement anchor, string id, bool atMouse)
        {
            try
            {
                // The conversation is loaded first so the project list can check the project it
                // already belongs to. If it can no longer be loaded, no menu appears.
                var store = PilotChatApp.Conversations;
                if (store == null) return;
                var conv = store.Load(id);
                if (conv == null) return;

                var menu = new ContextMenu
                {
                    PlacementTarget = anchor,
                    Placement = atMouse ? Primitives.PlacementMode.MousePoint : Primitives.PlacementMode.Bottom
                };
                if (TryFindResource("VelmetixContextMenu") is Style menuStyle) menu.Style = menuStyle;

                menu.Items.Add(MenuAction("Rename", () => BeginHistoryRename(id)));
                menu.Items.Add(MenuAction("Export…", () => ExportConversation(id)));

                // Delete arms itself after a second click (StaysOpenOnClick keeps the menu
                // up for the confirm click) — same pattern as the tab layout's close.
                var del = MenuAction("Delete", null);
                del.StaysOpenOnClick = true;
                bool armed = false;
                del.Click += (s, _) =>
                {
                    if (!armed)
                    {
                        armed = true;
                        del.Header = "Click again to delete";
                        del.Foreground = new SolidColorBrush(Color.FromRgb(214, 69, 69));
                        return;
                    }
                    menu.IsOpen = false;
                    DeleteConversationNow(id);
                };
                menu.Items.Add(del);

                menu.Items.Add(MenuSeparator());
                // A disabled item that serves as a caption for the project entries that follow.
                var moveHeader = MenuAction("Move to project", null);
                moveHeader.IsEnabled = false;
                menu.Items.Add(moveHeader);
                foreach (var p in ProjectStore.Instance.ListAll())
                {
                    string pid = p.Id;
                    // Each project entry's lambda captures its own copy of the id. Choosing the
                    // already-checked project reaches AssignConversationToProject, which returns
                    // without saving because the id is unchanged.
                    var pItem = MenuAction(p.Name, () => AssignConversationToProject(id, pid));
                    pItem.IsCheckable = true;
                    pItem.IsChecked = string.Equals(conv.ProjectId, pid, StringComparison.Ordinal);
                    menu.Items.Add(pItem);
                }
                menu.Items.Add(MenuAction("New project…", () => CreateProjectAndAssign(id)));
                // Offered only when the conversation has a project; passing null clears the
                // assignment.
                if (!string.IsNullOrEmpty(conv.ProjectId))
                    menu.Items.Add(MenuAction("Remove from project", () => AssignConversationToProject(id, null)));

                menu.IsOpen = true;
            }
            catch (Exception ex) { PilotLog.Warn("ShowHistoryRowMenu: " + ex.Message); }
        }

        // Filter bar "+ New project" — create only, no title involved.
        private void HistoryNewProject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The prompt is parented to the hosting window and to the native owner handle. A
                // blank or cancelled answer ends the flow with nothing created.
                var owner = Window.GetWindow(this);
                string name = VelmetixInputDialog.Show("VELMETIX Tools — New project",
                    "Name for the new project:", "", owner, GetRevitOwnerHandle());
                if (string.IsNullOrWhiteSpace(name)) return;
                // A null result from Create means no project was made. Only success rebuilds the
                // list, so the new project then appears in the filter and the menus.
                if (ProjectStore.Instance.Create(name) == null)
                {
                    PilotLog.Warn("HistoryNewProject: could not create \"" + name + "\"");
                    return;
                }
                RefreshHistoryList();
            }
            catch (Exception ex) { PilotLog.Warn("HistoryNewProject_Click: " + ex.Message); }
        }

        // ---- inline title rename -------------------------------------------

        // Find the LIVE row viewmodel by id — rows may be re-sorted after a rename,
        // so a captured Tag index would target the wrong conversation.
        private HistoryRowVm FindHistoryVm(string id)
        {
            // Scans the current rows in order and returns the first whose id matches exactly. It
            // returns null when nothing is loaded or the id is gone.
            if (string.IsNullOrEmpty(id) || _allHistoryRows == null) return null;
            foreach (var r in _allHistoryRows)
                if (r != null && string.Equals(r.Id, id, StringComparison.Ordinal)) return r;
            return null;
        }

        // Enter commits, Esc cancels. Esc is handled here so it does NOT bubble to the
        // popup's close handling (which would collapse the history popup mid-rename).
        private void HistoryEditBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // The editor's Tag carries the conversation id, not a row index.
                if (!(sender is TextBox tb)) return;
                string id = tb.Tag as string;
                if (id == null) return;
                if (e.Key == Key.Enter)
                {
                    // Marking Enter as handled keeps the key from reaching other handlers while
                    // the rename commits.
                    e.Handled = true;
                    CommitHistoryRename(id);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    CancelHistoryRename(id);
                }
            }
            catch { }
        }

        // Click-away: LostFocus only fires while the row's editor is actually visible, so
        // it can't fire on a mere list rebuild.
        private void HistoryEditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is TextBox tb)) return;
                string id = tb.Tag as string;
                if (id == null) return;
                // After Enter or Esc the row is no longer editing, so the LostFocus that usually
                // follows reaches CommitHistoryRename and stops at its IsEditing guard. This
                // prevents a second save and stops a cancel from being undone.
                CommitHistoryRename(id);
            }
            catch { }
        }

        private void CancelHistoryRename(string id)
        {
            var row = FindHistoryVm(id);
            if (row == null) return;
            // Restoring EditText from PreviewText means the next edit starts from the saved title.
            // Clearing IsEditing turns the commit that follows on focus loss into a no-op, so Esc
            // really discards the edit.
            row.EditText = row.PreviewText; // revert anything typed
            row.IsEditing = false;
        }

        private void CommitHistoryRename(string id)
        {
            try
            {
                var row = FindHistoryVm(id);
                if (row == null) return;
                if (!row.IsEditing) return; // Esc (cancelled) or double-fire — nothing to do
                // Editing is switched off before any validation, so every early return below still
                // closes the editor.
                row.IsEditing = false;

                // Example: typing "  Budget review  " saves "Budget review", and typing only
                // spaces restores the old title. Text longer than 120 characters is cut to its
                // first 120.
                string newTitle = (row.EditText ?? "").Trim();
                if (newTitle.Length == 0) { row.EditText = row.PreviewText; return; } // empty = keep old
                if (string.Equals(newTitle, row.PreviewText, StringComparison.Ordinal)) return; // unchanged
                if (newTitle.Length > 120) newTitle = newTitle.Substring(0, 120);

                var store = PilotChatApp.Conversations;
                if (store == null) return;
                var conv = store.Load(id);
                if (conv == null) return;
                conv.Title = newTitle;
                // If the save fails, the editor text snaps back and PreviewText is left alone, so
                // the row keeps showing the stored title.
                if (!store.Save(conv)) { PilotLog.Warn("CommitHistoryRename: save failed for " + id); row.EditText = row.PreviewText; return; }

                // If this is the conversation on screen, its header label follows too.
                var cur = _orchestrator?.CurrentConversation;
                if (cur != null && string.Equals(cur.Id, id, StringComparison.Ordinal))
                    cur.Title = newTitle;

                // PreviewText changes only after a successful save, so the row shows what the
                // store now holds.
                row.PreviewText = newTitle;
                row.EditText = newTitle;
            }
            catch (Exception ex) { PilotLog.Warn("CommitHistoryRename failed: " + ex.Message); }
        }

        /// <summary>
        /// Maps project id to name with ordinal keys and skips projects that have no id; a repeated
        /// id keeps the last name seen. If listing throws, the entries gathered so far are
        /// returned, so callers get an empty or partial map rather than an exception.
        /// </summary>
        private static IDictionary<string, string> BuildProjectNameLookup()
        {
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                foreach (var p in ProjectStore.Instance.ListAll())
                {
                    if (string.IsNullOrEmpty(p.Id)) continue;
                    dict[p.Id] = p.Name;
                }
            }
            catch (Exception ex) { PilotLog.Warn("BuildProjectNameLookup: " + ex.Message); }
            return dict;
        }

        private void UpdateHistoryFilterBarVisibility()
        {
            // The shared border around the filter rows is shown when either the provider row or
            // the project row is visible. It is collapsed only when both rows are hidden or
            // missing.
            if (HistoryProviderChipsBorder == null) return;
            bool providerVisible = HistoryProviderFilterRow != null && HistoryProviderFilterRow.Visibility == Visibility.Visible;
            bool projectVisible = HistoryProjectFilterRow != null && HistoryProjectFilterRow.Visibility == Visibility.Visible;
            HistoryProviderChipsBorder.Visibility = (providerVisible || projectVisible)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RebuildHistoryProjectCombo()
        {
            try
            {
                if (HistoryProjectCombo == null || HistoryProjectFilterRow == null) return;
                var projects = ProjectStore.Instance.ListAll();
                // With no projects, the filter row is hidden, the combo is emptied and any active
                // filter is dropped, so the list is not left filtered by a project that no longer
                // exists.
                _hasAnyProject = projects.Count > 0;
                if (projects.Count == 0)
                {
                    HistoryProjectFilterRow.Visibility = Visibility.Collapsed;
                    // The suppress flag keeps the SelectionChanged handler from reapplying the
                    // filter while the items are swapped.
                    _suppressProjectCombo = true;
                    HistoryProjectCombo.ItemsSource = null;
                    _suppressProjectCombo = false;
                    _activeProjectFilter = null;
                    UpdateHistoryFilterBarVisibility();
                    return;
                }

                // Two fixed chips come first: a null TagValue means no filtering, and an empty
                // string selects conversations with no project. Each project follows with its id
                // as TagValue.
                var items = new List<QpTagChipVm>
                {
                    new QpTagChipVm { Label = "All projects", TagValue = null },
                    new QpTagChipVm { Label = NoProjectGroupLabel, TagValue = "" }
                };
                foreach (var p in projects)
                {
                    items.Add(new QpTagChipVm { Label = p.Name, TagValue = p.Id });
                }

                // Keep the selection if the filtered project still exists.
                if (!string.IsNullOrEmpty(_activeProjectFilter) &&
                    !projects.Any(p => string.Equals(p.Id, _activeProjectFilter, StringComparison.Ordinal)))
                {
                    _activeProjectFilter = null;
                }

                _suppressProjectCombo = true;
                HistoryProjectCombo.ItemsSource = items;
                // string.Equals treats two nulls as equal, so a null filter selects "All projects"
                // and an empty filter selects the no-project chip. Falling back to the first item
                // covers any other case.
                var sel = items.FirstOrDefault(i => string.Equals(i.TagValue, _activeProjectFilter, StringComparison.Ordinal)) ?? items[0];
                HistoryProjectCombo.SelectedItem = sel;
                _suppressProjectCombo = false;
                HistoryProjectFilterRow.Visibility = Visibility.Visible;
                UpdateHistoryFilterBarVisibility();
            }
            catch (Exception ex) { PilotLog.Warn("RebuildHistoryProjectCombo: " + ex.Message); }
        }

        /// <summary>
        /// A null chip gives a null filter, which shows all conversations. Otherwise the chip's
        /// TagValue becomes the filter before ApplyHistoryFilter runs again.
        /// </summary>
        private void HistoryProjectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressProjectCombo) return;
            try
            {
                var chip = HistoryProjectCombo?.SelectedItem as QpTagChipVm;
                _activeProjectFilter = chip == null ? null : chip.TagValue;
                ApplyHistoryFilter();
            }
            catch (Exception ex) { PilotLog.Warn("HistoryProjectCombo_SelectionChanged: " + ex.Message); }
        }

        private void RenameProjectFlow(string projectId)
        {
            try
            {
                // If the project was deleted after the menu opened, the code only refreshes, which
                // drops its stale header.
                var proj = ProjectStore.Instance.Get(projectId);
                if (proj == null) { RefreshHistoryList(); return; }
                var owner = Window.GetWindow(this);
                string newName = VelmetixInputDialog.Show("VELMETIX Tools — Rename project",
                    "Name for this project:", proj.Name ?? "", owner, GetRevitOwnerHandle());
                if (string.IsNullOrWhiteSpace(newName)) return;
                // A blank, cancelled or unchanged name ends the flow. The comparison trims the
                // entry, but Rename receives the text as typed.
                if (string.Equals(newName.Trim(), proj.Name ?? "", StringComparison.Ordinal)) return;
                if (!ProjectStore.Instance.Rename(proj.Id, newName))
                {
                    PilotLog.Warn("RenameProjectFlow: rename failed for " + proj.Id);
                    return;
                }
                RefreshHistoryList();
            }
            catch (Exception ex) { PilotLog.Warn("RenameProjectFlow: " + ex.Message); }
        }

        /// <summary>
        /// Every stored conversation in the project is unassigned and saved before the project
        /// itself is deleted. The conversations are kept and fall into the no-project group, and
        /// the open conversation gets the same change in memory.
        /// </summary>
        private void DeleteProjectFlow(string projectId)
        {
            try
            {
                if (string.IsNullOrEmpty(projectId)) return;
                var store = PilotChatApp.Conversations;
                if (store != null)
                {
                    foreach (var c in store.ListAll())
                    {
                        if (string.Equals(c.ProjectId, projectId, StringComparison.Ordinal))
                        {
                            c.ProjectId = null;
                            store.Save(c);
                        }
                    }
                }

                var cur = _orchestrator?.CurrentConversation;
                if (cur != null && string.Equals(cur.ProjectId, projectId, StringComparison.Ordinal))
                    cur.ProjectId = null;
                ProjectStore.Instance.Delete(projectId);
                // Resetting a filter that points at the deleted project keeps the rebuilt list
                // from being filtered by an unknown id.
                if (string.Equals(_activeProjectFilter, projectId, StringComparison.Ordinal))
                    _activeProjectFilter = null;
                RefreshHistoryList();
            }
            catch (Exception ex) { PilotLog.Warn("DeleteProjectFlow: " + ex.Message); }
        }

        // History row folder menu → "New project…": prompt, create, then assign this
        // conversation to it. Cancel / blank = nothing created, nothing assigned.
        private void CreateProjectAndAssign(string conversationId)
        {
            try
            {
                // Uses the same prompt as the filter bar's new-project button. The created
                // project's id is then handed to AssignConversationToProject.
                var owner = Window.GetWindow(this);
                string name = VelmetixInputDialog.Show("VELMETIX Tools — New project",
                    "Name for the new project:", "", owner, GetRevitOwnerHandle());
                if (string.IsNullOrWhiteSpace(name)) return;
                var p = ProjectStore.Instance.Create(name);
                if (p == null) { PilotLog.Warn("CreateProjectAndAssign: could not create \"" + name + "\""); return; }
                // RefreshHistoryList (inside) rebuilds the whole history UI.
                AssignConversationToProject(conversationId, p.Id);
            }
            catch (Exception ex) { PilotLog.Warn("CreateProjectAndAssign: " + ex.Message); }
        }

        // ---- conversation folder options: project assignment --------------

        // Set (or clear, with projectId=null) the conversation's folder. If it is the
        // conversation on screen, mirror the change onto the in-memory Conversation too.
        private void AssignConversationToProject(string conversationId, string projectId)
        {
            try
            {
                if (string.IsNullOrEmpty(conversationId)) return;
                var store = PilotChatApp.Conversations;
                if (store == null) return;
                var conv = store.Load(conversationId);
                if (conv == null) return;
                // Returns early when the target equals the current assignment, including two
                // nulls, so choosing the checked project again causes no save or rebuild.
                if (string.Equals(conv.ProjectId, projectId, StringComparison.Ordinal)) return;

                conv.ProjectId = projectId;
                // A failed save stops before the in-memory copy or the list changes, so the screen
                // never shows an assignment that was not stored.
                if (!store.Save(conv)) { PilotLog.Warn("AssignConversationToProject: save failed for " + conversationId); return; }

                var cur = _orchestrator?.CurrentConversation;
                if (cur != null && string.Equals(cur.Id, conversationId, StringComparison.Ordinal))
                    cur.ProjectId = projectId;

                RefreshHistoryList();
            }
            catch (Exception ex) { PilotLog.Warn("AssignConversationToProject: " + ex.Message); }
        }

        // History row menu → "Export…": export the saved conversation.
        private void ExportConversation(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) return;
                var store = PilotChatApp.Conversations;
                if (store == null) return;
                var conv = store.Load(id);
                if (conv == null) { PilotLog.Warn("Export: conversation '" + id + "' not found."); return; }

                // The default file name comes from the conversation preview, or "pilot-chat" when
                // the preview is blank or nothing is left after cleaning.
                string defaultName = SanitizeForFilename(conv.PreviewText, "pilot-chat");
                var dlg = new SaveFileDialog
                {
                    Filter = "Markdown (*.md)|*.md|JSON (*.json)|*.json|Plain text (*.txt)|*.txt",
                    DefaultExt = ".md",
                    FileName = defaultName + ".md",
                    Title = "Export conversation"
                };
                // Cancelling the dialog leaves nothing written.
                if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

                // Only a .json extension, in any letter case, produces JSON. Any other extension,
                // such as .md or .txt, gets the Markdown text whatever filter was chosen; for
                // example, "notes.TXT" receives Markdown.
                string text = Path.GetExtension(dlg.FileName).ToLowerInvariant() == ".json"
                    ? BuildJson(conv)
                    : BuildMarkdown(conv);
                // A write failure lands in the catch and is logged as an error, unlike the
                // warnings used elsewhere in these handlers.
                File.WriteAllText(dlg.FileName, text, Encoding.UTF8);
            }
            catch (Exception ex) { PilotLog.Error("ExportConversation failed.", ex); }
        }

        private static string BuildJson(Conversation conv)
        {
            // Serializes the whole conversation object with indentation, including the turns that
            // the Markdown export skips.
            return JsonConvert.SerializeObject(conv, Formatting.Indented);
        }

        private static string SanitizeForFilename(string raw, string fallback)
        {
            // Blank input returns the fallback. Otherwise each character the platform forbids in
            // file names becomes a hyphen, and the result is trimmed and cut to 60 characters.
            // Example: "Q3: plan/budget" becomes "Q3- plan-budget".
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            char[] bad = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            foreach (var ch in raw.Trim())
            {
                if (Array.IndexOf(bad, ch) >= 0) sb.Append('-');
                else sb.Append(ch);
            }
            string s = sb.ToString().Trim();
            if (s.Length == 0) return fallback;
            if (s.Length > 60) s = s.Substring(0, 60);
            return s;
        }

        private static string BuildMarkdown(Conversation conv)
        {
            var sb = new StringBuilder();
            // The heading uses the preview text, or "Conversation" when the preview is blank.
            sb.Append("# VELMETIX Pilot Chat — ").AppendLine(string.IsNullOrWhiteSpace(conv.PreviewText) ? "Conversation" : conv.PreviewText);
            sb.AppendLine();
            sb.Append("_Created ").Append(conv.CreatedAt.ToString("yyyy-MM-dd HH:mm")).Append("_");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
            if (conv.Turns != null)
            {
                foreach (var t in conv.Turns)
                {
                    if (t == null) continue;
                    // Tool results and empty assistant turns are dropped here. Any other kind that
                    // has no case below also writes nothing.
                    if (t.Kind == ChatTurnKind.ToolResult) continue; // skip raw tool dumps in export
                    if (t.Kind == ChatTurnKind.Assistant && string.IsNullOrWhiteSpace(t.Text)) continue;
                    switch (t.Kind)
                    {
                        case ChatTurnKind.User:
                            sb.AppendLine("**You:**");
                            sb.AppendLine();
                            sb.AppendLine(t.Text ?? "");
                            sb.AppendLine();
                            break;
                        case ChatTurnKind.Assistant:
                            sb.AppendLine("**Assistant:**");
                            sb.AppendLine();
                            sb.AppendLine(t.Text ?? "");
                            sb.AppendLine();
                            break;
                        case ChatTurnKind.System:
                            // System turns become a quoted italic line instead of a labelled
                            // block.
                            sb.AppendLine("> _" + (t.Text ?? "") + "_");
                            sb.AppendLine();
                            break;
                    }
                }
            }
            return sb.ToString();
        }

        // Row menu → "Delete": the menu's own arm-and-confirm click is the confirmation.
        private void DeleteConversationNow(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) return;
                // When no store exists the delete is skipped, but the screen still resets below if
                // the ids match.
                PilotChatApp.Conversations?.Delete(id);
                // If this was the conversation on screen, start fresh so the next turn does not
                // save it back into history.
                var cur = _orchestrator?.CurrentConversation;
                // Only the conversation on screen triggers a reset; deleting any other
                // conversation leaves the chat untouched.
                if (cur != null && string.Equals(cur.Id, id, StringComparison.Ordinal))
                    _vm.StartNewConversation();
                RefreshHistoryList();
            }
            catch (Exception ex) { PilotLog.Warn("DeleteConversationNow failed: " + ex.Message); }
        }

        private void HistoryClearAll_Click(object sender, RoutedEventArgs e)
        {
            // First tap shows inline confirmation text inside the button itself.
            // Second tap within 3s wipes.
            if (!(sender is Button btn)) return;
            try
            {
                // Example: a click at 0 s arms the button; a second click at 2 s passes this check
                // and wipes; a second click at 4 s fails it and arms again instead.
                if (_clearAllArmedAt != null && (DateTime.Now - _clearAllArmedAt.Value).TotalSeconds < 3)
                {
                    ResetClearAllButton(btn);
                    PilotChatApp.Conversations?.DeleteAll();
                    // Also wipe the live conversation so the chat opens truly fresh —
                    // otherwise the next user turn re-saves the OLD thread (with its
                    // old images) and the "cleared" history silently reappears.
                    _vm.StartNewConversation();
                    // The list is rebuilt after both the store wipe and the reset, so it shows the
                    // emptied history.
                    RefreshHistoryList();
                    return;
                }
                _clearAllArmedAt = DateTime.Now;
                btn.Content = "Click again to confirm";
                btn.Foreground = new SolidColorBrush(Color.FromRgb(214, 69, 69)); // semantic red during armed state
                // Any earlier timer is stopped and replaced so only one reset is pending, and each
                // arming restarts the 3-second countdown.
                _clearAllResetTimer?.Stop();
                _clearAllResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _clearAllResetTimer.Tick += (s, ev) =>
                {
                    // The tick stops the timer so it fires once, then restores the button.
                    _clearAllResetTimer.Stop();
                    ResetClearAllButton(btn);
                };
                _clearAllResetTimer.Start();
            }
            catch (Exception ex) { PilotLog.Warn("HistoryClearAll_Click failed: " + ex.Message); }
        }
    }
}
