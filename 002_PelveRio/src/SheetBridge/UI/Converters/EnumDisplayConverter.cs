using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace PelveRio.SheetBridge.UI.Converters;

/// <summary>
/// Renders an enum <c>ToString()</c> value as a spaced, human-readable label —
/// e.g. <c>ThreeD</c> → "3D", <c>FontFamilyName</c> → "Font Family Name",
/// <c>AllCaps</c> → "All Caps" — so the on-screen lists read as words rather
/// than code identifiers, without hand-typing every option's display label.
/// </summary>
/// <remarks>
/// Pure string transform, so it works on an <see cref="Enum"/> and on a plain
/// <see cref="string"/> alike. Already-spaced strings pass through unchanged,
/// so it is safe to wrap every enum display this way.
/// </remarks>
public sealed class EnumDisplayConverter : IValueConverter
{
    // A handful of deliberate labels that the generic split would only
    // approximate ("ThreeD" → "Three D" rather than the conventional "3D").
    private static readonly Dictionary<string, string> Overrides = new(StringComparer.Ordinal)
    {
        ["ThreeD"] = "3D",
        ["Mirror"] = "Excel",
        ["Native"] = "Plain",
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null) return string.Empty;

        string raw = value.ToString() ?? string.Empty;
        if (raw.Length == 0) return string.Empty;
        // Overrides are checked against the whole raw string with an ordinal compare, before any
        // splitting.
        if (Overrides.TryGetValue(raw, out var known)) return known;
        return Prettify(raw);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Inserts a space at each camel/Pascal/digit boundary: before an upper
    /// case letter when the previous char is lower case, a digit, or the last
    /// capital of an acronym that starts a new word; and between a digit↔letter
    /// run change. Existing whitespace is preserved as-is.
    /// </summary>
    private static string Prettify(string s)
    {
        // Spaces are only inserted, never removed, so text that already has spaces keeps them.
        var sb = new StringBuilder(s.Length + 4);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];

            // Index 0 is never preceded by a space, so a leading capital or digit does not produce
            // a leading space.
            if (i > 0 && NeedsSpaceBefore(s, i))
                sb.Append(' ');

            sb.Append(c);
        }
        return sb.ToString();
    }

    private static bool NeedsSpaceBefore(string s, int i)
    {
        char prev = s[i - 1];
        char cur = s[i];

        // Camel/Pascal boundary: "fooBar", "FooBar"
        if (char.IsLower(prev) && char.IsUpper(cur)) return true;

        // Letter↔digit boundary: "T3", "3D", "T3dB"
        if (char.IsLetter(prev) && char.IsDigit(cur)) return true;
        // For example, "T3dB" becomes "T 3 d B": letter to digit, digit to letter, then lower to
        // upper.
        if (char.IsDigit(prev) && char.IsLetter(cur)) return true;

        // Acronym followed by a new word: "XMLParser" → split before the last
        // capital of the run when that capital starts a lower-case-following word.
        if (char.IsUpper(prev) && char.IsUpper(cur) && i + 1 < s.Length && char.IsLower(s[i + 1]))
            return true;

        return false;
    }
}
