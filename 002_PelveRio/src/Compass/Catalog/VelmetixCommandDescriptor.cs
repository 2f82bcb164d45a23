namespace PelveRio.Compass.Catalog
{
    /// One VELMETIX ribbon button.
    internal sealed class VelmetixCommandDescriptor
    {
        /// <summary>
        /// Last segment of the command id, and prefixed with "velmetix:" to form the palette row id.
        /// </summary>
        public string ButtonName { get; set; }        // ribbon button name
        public string Text { get; set; }              // ribbon label
        public string ClassName { get; set; }         // ExternalCommand class
        public string IconBase { get; set; }          // icon key
        public string Panel { get; set; }             // ribbon panel name
        public string AvailabilityClassName { get; set; } // VELMETIX availability class
        public string Keywords { get; set; }          // extra SearchBlob terms (hidden, searched)

        /// Revit command id registered for this button.
        public string AddinCommandId
        {
            // Format is fixed by the ribbon registration: for panel "Data" and button "ParaFlow"
            // this gives CustomCtrl_%CustomCtrl_%VELMETIX Tools%Data%ParaFlow.
            get { return "CustomCtrl_%CustomCtrl_%VELMETIX Tools%" + Panel + "%" + ButtonName; }
        }

        public VelmetixCommandDescriptor() { }

        public VelmetixCommandDescriptor(string buttonName, string text, string className, string iconBase,
            string panel, string availabilityClassName = null, string keywords = null)
        {
            ButtonName = buttonName;
            Text = text;
            ClassName = className;
            IconBase = iconBase;
            Panel = panel;
            AvailabilityClassName = availabilityClassName;
            Keywords = keywords;
        }
    }
}
