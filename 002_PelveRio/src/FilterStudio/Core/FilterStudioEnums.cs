/*
 * Option sets for Filter Studio's search scope and filter manager mode.
 */
namespace PelveRio.FilterStudio.Core
{
    public enum SearchScope { ActiveView, CurrentSelection, Document }

    public enum FilterManagerMode { ActiveView, ProjectLibrary }
}
