using Autodesk.Revit.DB;

namespace PelveRio.Commands.Families;

/// <summary>
/// List entry for the family combo box: the family type and its "Family  :  Type" display text.
/// </summary>
public class FamilySymbolItem
{
    public FamilySymbol Symbol { get; }

    public string Display { get; }

    public FamilySymbolItem(FamilySymbol symbol)
    {
        Symbol = symbol;
        // The two-space padded colon separator is part of the text that filtering searches.
        Display = symbol.FamilyName + "  :  " + symbol.Name;
    }

    public override string ToString() => Display;
}
