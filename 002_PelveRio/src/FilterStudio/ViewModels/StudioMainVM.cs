/*
 * Builds the three tab view models around one shared document, UI document and handler, and
 * exposes the selected tab index for binding. The owner-window provider is forwarded only to
 * SmartSelect and Visuals.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.FilterStudio.Core;


namespace PelveRio.FilterStudio.ViewModels
{
    public class StudioMainVM : INotifyPropertyChanged
    {
        private int _selectedTabIndex;

        public SmartSelectVM SmartSelect { get; set; }
        public FilterManagerVM Manager { get; set; }
        public VisualsVM Visuals { get; set; }

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            // Raises PropertyChanged on every assignment, even when the index is unchanged.
            set { _selectedTabIndex = value; OnPropertyChanged(nameof(SelectedTabIndex)); }
        }

        public StudioMainVM(Document doc, UIDocument uidoc, StudioHandler handler)
        {
             // SmartSelectVM's constructor already loads the active-view categories, so this line
             // runs a model query.
             SmartSelect = new SmartSelectVM(doc, uidoc, handler);
             Manager = new FilterManagerVM(doc, uidoc, handler);
             Visuals = new VisualsVM(doc, uidoc, handler);
        }

        /// <summary>
        /// Forwards the owner-window HWND provider to the view models that parent
        /// their dialogs and progress windows on it.
        /// </summary>
        public void SetOwnerHwndProvider(Func<System.IntPtr>? provider)
        {
            // The null checks matter because the child properties have public setters and may have
            // been replaced with null.
            if (SmartSelect != null) SmartSelect.OwnerHwndProvider = provider;
            if (Visuals != null) Visuals.OwnerHwndProvider = provider;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null!) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
