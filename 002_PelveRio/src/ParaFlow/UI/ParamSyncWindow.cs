/*
 * Builds the category list for the parameter-sync window inside Revit, narrows it by scope, search
 * text and a checked-only toggle, and manages saved profiles together with their per-project Excel
 * link bindings. Categories flow from EnumerateSelectableCategories into _allCategories and
 * _allCategoriesFull, then through ApplyCategoryScopeFilter into _categoriesShown, and finally
 * through ApplyCategoryListFilter into CategoryList.ItemsSource. Profile handlers reload the
 * dropdown from ProfileManager and reselect an entry while _suppressProfileEvents is set, so a
 * programmatic selection does not re-run ApplyProfile. ApplyProfile restores scope, categories and
 * selected parameters before overlaying the active project's link binding and refreshing sync
 * status.
 */
using PelveRio.Core.Utils;
using PelveRio.ParaFlow.Core;
using PelveRio.ParaFlow.Persistence;
using PelveRio.ParaFlow.Profiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.ParaFlow.UI
{
    public partial class ParamSyncWindow : Window
{
    /// <summary>
    /// Categories that are eligible for this document.
    ///
    /// Project documents: model categories from Document.Settings.Categories that allow
    /// bound parameters.
    ///
    /// Family documents: categories of the family's non-type elements (excluding internal and
    /// analytical categories), plus the family's owner category when the family contains
    /// uncategorized geometry.
    /// </summary>
    private static IEnumerable<Category> EnumerateSelectableCategories(Document doc)
    {
        // The method is an iterator, so none of this runs until the caller enumerates the result;
        // a null document yields an empty sequence.
        if (doc == null)
            yield break;

        // Non-family documents (projects/templates) — every bindable model category.
        if (!doc.IsFamilyDocument)
        {
            // Project branch: only top-level entries of Settings.Categories are walked, keeping
            // non-null model categories that accept bound parameters.
            foreach (Category cat in doc.Settings.Categories)
            {
                if (cat == null)
                    continue;
                if (cat.CategoryType != CategoryType.Model)
                    continue;
                if (!cat.AllowsBoundParameters)
                    continue;

                yield return cat;
            }
            yield break;
        }

        // Family documents: categories actually used by elements in the family.
        HashSet<ElementId> seen = new HashSet<ElementId>();
        // Every non-type element is visited, and the seen set ensures each category is yielded
        // once, however many elements use it.
        foreach (Element elem in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            Category cat = null;
            // An exception while reading Category is swallowed, and the element is then skipped
            // like an uncategorized one.
            try { cat = elem.Category; } catch { }

            if (cat == null)
                continue;
            if (cat.Id == null)
                continue;
            // Skip internal and analytical categories.
            if (cat.CategoryType == CategoryType.Internal)
                continue;
            if (cat.CategoryType == CategoryType.AnalyticalModel)
                continue;
            // Skip duplicates by Id.
            if (!seen.Add(cat.Id))
                continue;

            yield return cat;
        }

        // Uncategorized family geometry belongs to the family's owner category.
        ElementId ownerCategoryId = FamilyGeometryUtil.GetOwnerCategoryId(doc);
        // The owner category is added only if no element already produced it and the family has
        // uncategorized geometry; here the second argument is InvalidElementId, whereas the Active
        // View scope passes the view's id.
        if (ownerCategoryId != null && !seen.Contains(ownerCategoryId)
            && FamilyGeometryUtil.HasUncategorizedGeometry(doc, ElementId.InvalidElementId))
        {
            Category ownerCat = null;
            // If the category lookup throws, the owner category is simply left out.
            try { ownerCat = Category.GetCategory(doc, ownerCategoryId); } catch { }

            if (ownerCat != null)
                yield return ownerCat;
        }
    }

    private void LoadCategoriesFromDocument()
    {
        // With no active document the list is cleared, but _allCategories keeps whatever it held
        // before.
        Document doc = _uiapp?.ActiveUIDocument?.Document;
        if (doc == null)
        {
            CategoryList.ItemsSource = null;
            StatusText.Text = "No active document.";
            return;
        }

        List<CategoryItem> categories = new List<CategoryItem>();

        // Each reload creates fresh items with IsChecked false, so earlier checks are lost; both
        // lists then hold the same item objects, so a check made through one is visible in the
        // other.
        foreach (Category cat in EnumerateSelectableCategories(doc))
        {
            // Categories for which TryGetBuiltInCategoryCompat fails are dropped and never appear
            // in any list.
            if (TryGetBuiltInCategoryCompat(cat, out BuiltInCategory bic))
            {
                categories.Add(new CategoryItem
                {
                    Name = cat.Name,
                    Bic = bic,
                    CategoryId = cat.Id,
                    IsChecked = false
                });
            }
        }

        // Sort alphabetically
        _allCategories = categories.OrderBy(x => x.Name).ToList();
        // Full list (unfiltered by Scope). Search/SelectedOnly filters should act on this list,
        // because the Scope filter changes which categories are even displayed/available.
        _allCategoriesFull = _allCategories.ToList();

        // Apply current Scope filter (SELECTION/ACTIVE VIEW), if any.
        ApplyCategoryScopeFilter();
    }

    /// <summary>
    /// Picks the categories to display from the scope radio buttons (Active View, then Selection,
    /// otherwise all) and always finishes by re-running ApplyCategoryListFilter so search and
    /// checked-only apply to the new set.
    /// </summary>
    private void ApplyCategoryScopeFilter()
    {
        // Does nothing while the list control does not exist yet.
        if (CategoryList == null)
            return;

        // Always keep a full list available for Search / SelectedOnly operations.
        if (_allCategoriesFull == null || _allCategoriesFull.Count == 0)
            _allCategoriesFull = (_allCategories?.ToList() ?? new List<CategoryItem>());

        // "Active View" scope
        if (RbActiveView != null && RbActiveView.IsChecked == true)
        {
            Document doc = _uiapp?.ActiveUIDocument?.Document;
            View view = doc?.ActiveView;

            // Without a document or active view the scope cannot be evaluated, so the full list is
            // shown instead of an empty one.
            if (doc == null || view == null)
            {
                _categoriesShown = _allCategoriesFull;
                ApplyCategoryListFilter();
                return;
            }

            // Category ids are compared as numeric values from GetElementIdValueCompat rather than
            // as ElementId objects.
            HashSet<long> catIdsInView = new HashSet<long>();

            try
            {
                // A collector bound to the view id gathers only the elements visible in that view.
                foreach (Element e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
                {
                    Category cat = e?.Category;
                    if (cat?.Id == null)
                        continue;

                    catIdsInView.Add(GetElementIdValueCompat(cat.Id));
                }

                // If the active view contains family-base geometry, surface its category
                // so it can be selected as a binding target.
                ElementId baseCategoryId = FamilyGeometryUtil.GetOwnerCategoryId(doc);
                // The view counts as using the owner category when it shows uncategorized family
                // geometry; the set makes a repeat add harmless.
                if (baseCategoryId != null && FamilyGeometryUtil.HasUncategorizedGeometry(doc, view.Id))
                    catIdsInView.Add(GetElementIdValueCompat(baseCategoryId));
            }
            catch
            {
                // Any exception while collecting falls back to the full list rather than a partial
                // one.
                _categoriesShown = _allCategoriesFull;
                ApplyCategoryListFilter();
                return;
            }

            // Only categories already in the full list can appear; for example, a view containing
            // Walls and Doors with a full list of Doors, Walls and Windows shows Doors then Walls.
            _categoriesShown = _allCategoriesFull
                .Where(ci => ci?.CategoryId != null && catIdsInView.Contains(GetElementIdValueCompat(ci.CategoryId)))
                .OrderBy(ci => ci.Name)
                .ToList();

            ApplyCategoryListFilter();
            return;
        }

        // "Selection" scope
        if (RbSelection != null && RbSelection.IsChecked == true)
        {
            UIDocument uidoc = _uiapp?.ActiveUIDocument;
            if (uidoc != null)
            {
                try
                {
                    // An empty selection skips this block and falls through to showing all
                    // categories.
                    ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
                    if (ids != null && ids.Count > 0)
                    {
                        Document doc = uidoc.Document;
                        HashSet<long> catIdsInSel = new HashSet<long>();
                        ElementId baseCategoryId = FamilyGeometryUtil.GetOwnerCategoryId(doc);

                        foreach (ElementId eid in ids)
                        {
                            Element e = doc.GetElement(eid);
                            // A selected piece of uncategorized geometry is counted under the
                            // family's owner category instead of its own category.
                            if (baseCategoryId != null && FamilyGeometryUtil.IsUncategorizedGeometry(e))
                            {
                                catIdsInSel.Add(GetElementIdValueCompat(baseCategoryId));
                                continue;
                            }
                            if (e?.Category?.Id == null)
                                continue;

                            catIdsInSel.Add(GetElementIdValueCompat(e.Category.Id));
                        }

                        _categoriesShown = _allCategoriesFull
                            .Where(ci => ci?.CategoryId != null && catIdsInSel.Contains(GetElementIdValueCompat(ci.CategoryId)))
                            .OrderBy(ci => ci.Name)
                            .ToList();

                        ApplyCategoryListFilter();
                        return;
                    }
                }
                catch { }
            }

            // if nothing selected -> show all
            _categoriesShown = _allCategoriesFull;
            // Reached with no UI document, an empty selection, or an exception in the selection
            // block, all of which show every category.
            ApplyCategoryListFilter();
            return;
        }

        // default: show all
        _categoriesShown = _allCategoriesFull;
        // Neither scope radio button is checked.
        ApplyCategoryListFilter();
    }

    private void CategorySearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only the list filter is re-run; the scope result cached in _categoriesShown is reused.
        ApplyCategoryListFilter();
    }

    private void CbShowSelectedOnlyCategories_Click(object sender, RoutedEventArgs e)
    {
        ApplyCategoryListFilter();
    }

    /// <summary>
    /// Applies the checked-only toggle and then a case-insensitive substring search on top of the
    /// scoped set; for example, a search of " WAL " becomes "wal" and keeps "Walls" and "Curtain
    /// Wall".
    /// </summary>
    private void ApplyCategoryListFilter()
    {
        // Nothing is done until categories have been loaded at least once.
        if (CategoryList == null || _allCategories == null)
            return;

        // Falls back to _allCategories when no scope pass has run yet.
        IEnumerable<CategoryItem> src = _categoriesShown ?? _allCategories ?? new List<CategoryItem>(); 
        IEnumerable<CategoryItem> q = src;

        // Checked categories that the scope hides stay hidden here, because filtering starts from
        // the scoped set.
        if (CbShowSelectedOnlyCategories?.IsChecked == true)
            q = q.Where(x => x != null && x.IsChecked);

        var term = (CategorySearch?.Text ?? "").Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(term))
            q = q.Where(x => (x?.Name ?? "").ToLowerInvariant().Contains(term));

        // The query is materialized so the control binds to a fixed list rather than a deferred
        // query.
        CategoryList.ItemsSource = q.ToList();
    }

    /// <summary>
    /// When a category checkbox is clicked -> recompute Available for the checked categories.
    /// </summary>
    private void CategoryCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Clicks before the window is marked ready are ignored completely, including the parameter
        // refresh.
        if (!_uiReady)
            return;
            
        CheckBox cb = sender as CheckBox;
        CategoryItem triggeredItem = (cb as FrameworkElement)?.DataContext as CategoryItem;

        // If the clicked row is part of a multi-row selection, its new state is copied to every
        // selected row; for example, checking one of three selected rows checks all three, while
        // clicking an unselected row affects only that row.
        if (cb != null && triggeredItem != null)
        {
            bool isNowChecked = cb.IsChecked == true;
            
            // Collect all selected items
            List<CategoryItem> sel = CategoryList.SelectedItems.OfType<CategoryItem>().ToList();
            
            // If the clicked item is part of a multi-selection, apply the new state to all selected items
            if (sel.Count > 1 && sel.Contains(triggeredItem))
            {
                foreach (CategoryItem ci in sel)
                {
                    if (ci.IsChecked != isNowChecked)
                    {
                        ci.IsChecked = isNowChecked;
                    }
                }
            }
        }

        // Runs even when the sender or its item could not be resolved, so Available always
        // reflects the current checks.
        RefreshAvailableParameters();

        // In checked-only mode the list is rebuilt so that a category just unchecked disappears.
        if (CbShowSelectedOnlyCategories?.IsChecked == true)
            ApplyCategoryListFilter();
    }

    /// <summary>
    /// When checkbox item is checked -> update selected schedule items.
    /// </summary>
    private void ScheduleCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Same multi-selection propagation as the category handler, but it returns early when the
        // sender or item cannot be resolved.
        if (!_uiReady)
            return;

        CheckBox cb = sender as CheckBox;
        ScheduleItem triggeredItem = (cb as FrameworkElement)?.DataContext as ScheduleItem;

        if (cb == null || triggeredItem == null)
            return;

        bool isNowChecked = cb.IsChecked == true;
        
        // Collect all selected items
        List<ScheduleItem> sel = ListSchedules.SelectedItems.OfType<ScheduleItem>().ToList();
        
        // If the clicked item is part of a multi-selection, apply the new state to all selected items
        if (sel.Count > 1 && sel.Contains(triggeredItem))
        {
            foreach (ScheduleItem si in sel)
            {
                if (si.IsChecked != isNowChecked)
                {
                    si.IsChecked = isNowChecked;
                }
            }
        }

        // Group headers are refreshed after all propagated changes have been made.
        UpdateScheduleGroupHeaders();

        if (CbShowSelectedOnlySchedules?.IsChecked == true)
            ApplyScheduleListFilter();
    }

    /// <summary>
    /// Reads from _allCategories, so checked categories hidden by scope or search are still
    /// returned.
    /// </summary>
    private List<CategoryItem> GetCheckedCategories()
        => _allCategories?.Where(x => x.IsChecked).ToList() ?? new List<CategoryItem>();

    /// <summary>
    /// Falls back to "Model" when there is no title or reading it throws, and strips a trailing
    /// ".rvt" in any case, so "Tower.RVT" becomes "Tower".
    /// </summary>
    private string GetActiveModelBaseName()
    {
        try
        {
            var title = _uiapp?.ActiveUIDocument?.Document?.Title ?? "Model";
            // strip optional .rvt extension and sanitize
            if (title.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                title = title.Substring(0, title.Length - 4);
            return SanitizeForFileName(title);
        }
        catch { return "Model"; }
    }

    /// <summary>
    /// Each invalid file-name character becomes '_', then surrounding whitespace and then dots are
    /// trimmed; "A/B." gives "A_B", and a name of only dots gives "Untitled".
    /// </summary>
    private static string SanitizeForFileName(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "Untitled";

        foreach (char bad in Path.GetInvalidFileNameChars())
            s = s.Replace(bad, '_');

        s = s.Trim().Trim('.');
        return string.IsNullOrEmpty(s) ? "Untitled" : s;
    }

    /// <summary>
    /// Uses local time in year-month-day form.
    /// </summary>
    private static string DateStamp() => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>
    /// One category gives a name like "Tower_Walls_&lt;date&gt;.xlsx"; three give
    /// "Tower_Params_3cats_&lt;date&gt;.xlsx", and a null or empty list gives a count of 0.
    /// </summary>
    private string BuildCategoriesExportFileName(List<CategoryItem> cats)
    {
        string ctx = GetActiveModelBaseName();
        string date = DateStamp();

        // Single category -> name by that category
        if (cats != null && cats.Count == 1)
        {
            string catName = SanitizeForFileName(cats[0].Name);
            return $"{ctx}_{catName}_{date}.xlsx";
        }

        // Multi categories -> name by count (avoid super long filenames)
        int n = cats?.Count ?? 0;
        return $"{ctx}_Params_{n}cats_{date}.xlsx";
    }

    /// <summary>
    /// One schedule is named after itself; otherwise the count is used, as in
    /// "Tower_Schedules_2_&lt;date&gt;.xlsx".
    /// </summary>
    private string BuildSchedulesExportFileName(List<ScheduleItem> scheds)
    {
        string ctx = GetActiveModelBaseName();
        string date = DateStamp();

        if (scheds != null && scheds.Count == 1)
        {
            string sName = SanitizeForFileName(scheds[0].Name);
            return $"{ctx}_{sName}_{date}.xlsx";
        }

        int n = scheds?.Count ?? 0;
        return $"{ctx}_Schedules_{n}_{date}.xlsx";
    }

    private void LoadProfilesIntoDropdown()
    {
        // Suppression stops the ItemsSource and SelectedIndex changes from reaching
        // ProfileCombo_SelectionChanged; afterwards nothing is selected, so callers reselect
        // explicitly.
        _suppressProfileEvents = true;
        var file = ProfileManager.Load();
        ProfileCombo.ItemsSource = file.Profiles.Select(p => p.Name).ToList();
        ProfileCombo.SelectedIndex = -1; // do not preselect so UI doesn't feel "changed" unexpectedly
        _suppressProfileEvents = false;
    }

    private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressProfileEvents) return;

        string name = ProfileCombo.SelectedItem as string;
        // Clearing the selection drops the current profile and its link bar but keeps checked
        // categories and selected parameters.
        if (string.IsNullOrWhiteSpace(name)) {
            _currentProfile = null;
            UpdateLinkBarUI();
            return;
        }

        ApplyProfile(name);
    }

    private void ApplyProfile(string profileName)
    {
        // The link binding is read from the per-project store (see ApplyProjectLinkOverlay).
        ParamSyncProfile p = ProfileManager.Load().Profiles.FirstOrDefault(x => x.Name == profileName);
        // An unknown name leaves the window unchanged.
        if (p == null)
            return;

        _currentProfile = p;

        // Scope
        SetScopeFromString(p.Scope);

        // Categories
        CheckCategoriesByIds(p.CategoryIds);

        // Requery Available based on checked categories
        RefreshAvailableParameters();

        // Selected parameters (match against current Available list)
        _selected.Clear();

        // Parameters are matched against _availableAll, which is why categories are checked and
        // Available refreshed first. Name and instance flag must agree, and if either side has a
        // shared GUID both must have the same one; a saved shared parameter will not match a
        // same-named non-shared one. Unmatched entries are dropped without notice.
        foreach (ParamKey pk in p.Parameters)
        {
            ParamDescriptor hit = _availableAll.FirstOrDefault(x =>
                x.Name == pk.Name &&
                x.IsInstance == pk.IsInstance &&
                ((x.SharedGuid.HasValue || pk.SharedGuid.HasValue)
                    ? (x.SharedGuid.HasValue && pk.SharedGuid.HasValue && x.SharedGuid.Value == pk.SharedGuid.Value)
                    : true));

            // Duplicates by KeyOf are skipped, so two saved keys that resolve to the same
            // descriptor add it once.
            if (hit != null && !_selected.Any(s => KeyOf(s) == KeyOf(hit)))
                _selected.Add(hit);
        }

        EnsureSelectedView();

        ApplySelectedSearch(preserveSelection: false);
        ApplyAvailableFilterAndSearch();

        // The link overlay must run before RefreshStatus so the status is computed from this
        // project's binding.
        ApplyProjectLinkOverlay(_currentProfile);
        ParaFlowSyncEngine.RefreshStatus(_currentProfile, _uiapp?.ActiveUIDocument?.Document);

        UpdateLinkBarUI();
        StatusText.Text = "Profile loaded: " + profileName;
    }

    /// <summary>
    /// Overlays the per-project link binding (keyed by document path + preset name) onto the
    /// in-memory preset. Every preset name can carry its own Excel link per project, so switching
    /// the document swaps the link with it. Does not save or persist to disk.
    /// </summary>
    private void ApplyProjectLinkOverlay(ParamSyncProfile profile)
    {
        // Mutates the given profile in place.
        if (profile == null)
            return;

        ProjectLinkBinding binding = ProjectLinkStore.Load(
            ProjectLinkStore.GetProjectKey(_uiapp?.ActiveUIDocument?.Document), profile.Name);

        // With a binding the link fields are copied but Status is left for RefreshStatus; without
        // one every link field is cleared and Status is set to Unknown.
        if (binding != null)
        {
            profile.LinkedFilePath = binding.LinkedFilePath;
            profile.IsRelativePath = binding.IsRelativePath;
            profile.AutoSync = binding.AutoSync;
            profile.LastSyncUtc = binding.LastSyncUtc;
            profile.FileLastModifiedUtc = binding.FileLastModifiedUtc;
            profile.LastExportSnapshotHash = binding.LastExportSnapshotHash;
        }
        else
        {
            profile.LinkedFilePath = null;
            profile.IsRelativePath = false;
            profile.AutoSync = false;
            profile.LastSyncUtc = null;
            profile.FileLastModifiedUtc = null;
            profile.LastExportSnapshotHash = null;
            profile.Status = LinkStatus.Unknown;
        }
    }

    /// <summary>
    /// Persists (or removes) the per-project link binding for the preset, keyed by the active
    /// document path + preset name.
    /// </summary>
    private void SaveProjectLink(ParamSyncProfile profile)
    {
        if (profile == null)
            return;

        string projectKey = ProjectLinkStore.GetProjectKey(_uiapp?.ActiveUIDocument?.Document);
        // A blank link path removes any stored binding for this project and preset instead of
        // saving an empty one.
        if (string.IsNullOrWhiteSpace(profile.LinkedFilePath))
        {
            ProjectLinkStore.Delete(projectKey, profile.Name);
            return;
        }

        ProjectLinkStore.Save(projectKey, profile.Name, new ProjectLinkBinding
        {
            LinkedFilePath = profile.LinkedFilePath,
            IsRelativePath = profile.IsRelativePath,
            AutoSync = profile.AutoSync,
            LastSyncUtc = profile.LastSyncUtc,
            FileLastModifiedUtc = profile.FileLastModifiedUtc,
            LastExportSnapshotHash = profile.LastExportSnapshotHash
        });
    }

    private void BtnSaveProfile_Click(object sender, RoutedEventArgs e)
    {
        ClosePresetsPopup();

        // Save only overwrites an existing selected preset with the current window state; creating
        // a new one goes through Save As.
        string name = ProfileCombo.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(name))
        {
            _request.ShowMessage?.Invoke("ParaFlow", "No profile selected. Use 'Save As' to create a new profile.");
            return;
        }

        ParamSyncProfile p = BuildProfileFromCurrentState(name);
        ProfileManager.UpsertProfile(p);
        LoadProfilesIntoDropdown();

        // LoadProfilesIntoDropdown cleared the selection, so it is restored under suppression to
        // avoid re-applying the profile just saved.
        _suppressProfileEvents = true;
        ProfileCombo.SelectedItem = name;
        _suppressProfileEvents = false;

        _currentProfile = p;
        ParaFlowSyncEngine.RefreshStatus(_currentProfile, _uiapp?.ActiveUIDocument?.Document);
        UpdateLinkBarUI();

        StatusText.Text = "Profile saved: " + name;
    }

    private void BtnSaveAsProfile_Click(object sender, RoutedEventArgs e)
    {
        ClosePresetsPopup();

        // Name the new preset inside the add-in UI instead of the standard Revit text-input dialog.
        InputWindow dlg = new InputWindow("ParaFlow - Save As", "Enter profile name:", "GEN_V2")
        {
            Owner = this
        };

        // The dialog is prefilled with a default name; cancelling or entering a blank name aborts
        // without saving.
        bool? dlgResult = dlg.ShowDialog();
        if (dlgResult != true)
            return;

        string name = (dlg.InputResult ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
            return;

        ParamSyncProfile p = BuildProfileFromCurrentState(name);
        ProfileManager.UpsertProfile(p);
        LoadProfilesIntoDropdown();

        _suppressProfileEvents = true;
        ProfileCombo.SelectedItem = name;
        _suppressProfileEvents = false;

        _currentProfile = p;
        ParaFlowSyncEngine.RefreshStatus(_currentProfile, _uiapp?.ActiveUIDocument?.Document);
        UpdateLinkBarUI();

        StatusText.Text = "Profile created: " + name;
    }

    private void BtnImportProfile_Click(object sender, RoutedEventArgs e)
    {
        ClosePresetsPopup();

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import ParaFlow Profile",
            Filter = "JSON (*.json)|*.json|All files (*.*)|*.*",
            Multiselect = false
        };

        if (dlg.ShowDialog(this) != true)
            return;

        // After the dropdown reloads, the last imported name is selected quietly and then applied
        // explicitly, since suppression blocks the selection handler.
        List<string> importedNames = ProfileManager.ImportFromFile(dlg.FileName, out string message);

        LoadProfilesIntoDropdown();

        if (importedNames?.Count > 0)
        {
            string last = importedNames.Last();
            _suppressProfileEvents = true;
            ProfileCombo.SelectedItem = last;
            _suppressProfileEvents = false;
            ApplyProfile(last);
        }

        var result = message;
        // A non-blank result message is shown both in the status bar and in a message box.
        if (!string.IsNullOrWhiteSpace(result))
        {
            StatusText.Text = result;
            _request.ShowMessage?.Invoke("ParaFlow", result);
        }
    }

    private void BtnDeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        ClosePresetsPopup();

        string name = ProfileCombo.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(name))
            return;

        // Deletion happens only after the user confirms; the reloaded dropdown then has no
        // selection.
        bool confirmed = ConfirmDialog.Ask(this, $"Delete preset '{name}'?",
            "This action cannot be undone. The preset will be removed from your local configuration.",
            "Delete", ConfirmDialog.Kind.Danger, "VELMETIX Tools — Delete Preset");

        if (!confirmed)
            return;

        ProfileManager.DeleteProfile(name);
        LoadProfilesIntoDropdown();
        StatusText.Text = "Profile deleted: " + name;
    }

    private void BtnRenameProfile_Click(object sender, RoutedEventArgs e)
    {
        ClosePresetsPopup();

        string oldName = ProfileCombo.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(oldName))
        {
            _request.ShowMessage?.Invoke("ParaFlow", "No preset selected.");
            return;
        }

        // Rename inside the add-in UI instead of the standard Revit text-input dialog.
        // Pre-fill the current name so it can be corrected in place.
        InputWindow dlg = new InputWindow("ParaFlow - Rename Preset", "Enter new name:", oldName)
        {
            Owner = this
        };

        bool? dlgResult = dlg.ShowDialog();
        if (dlgResult != true)
            return;

        string newName = (dlg.InputResult ?? "").Trim();
        if (string.IsNullOrWhiteSpace(newName))
            return;
        // Names are compared case-insensitively, so changing only letter case (for example "gen"
        // to "GEN") is treated as no change and does nothing.
        if (string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase))
            return;

        var file = ProfileManager.Load();
        var profile = file.Profiles.FirstOrDefault(p => string.Equals(p.Name, oldName, StringComparison.OrdinalIgnoreCase));
        if (profile == null)
            return;

        profile.Name = newName;

        ProfileManager.UpsertProfile(profile);
        // Upsert under the new name before deleting the old one, so a failed delete leaves a
        // duplicate rather than losing the preset. The per-project link is stored under the preset
        // name; for the loaded preset, the active project's link is moved to the new name.
        ProfileManager.DeleteProfile(oldName);

        // Only when the renamed preset is the loaded one is the active project's link saved under
        // the new name and removed under the old name; if that preset has no linked path,
        // SaveProjectLink deletes rather than saves.
        if (_currentProfile != null && string.Equals(_currentProfile.Name, oldName, StringComparison.OrdinalIgnoreCase))
        {
            _currentProfile.Name = newName;
            SaveProjectLink(_currentProfile);
            ProjectLinkStore.Delete(ProjectLinkStore.GetProjectKey(_uiapp?.ActiveUIDocument?.Document), oldName);
        }

        // The dropdown is rebuilt and the new name reselected without re-applying the profile.
        LoadProfilesIntoDropdown();
        _suppressProfileEvents = true;
        ProfileCombo.SelectedItem = newName;
        _suppressProfileEvents = false;

        StatusText.Text = "Preset renamed: " + oldName + " → " + newName;
    }

    }
}
