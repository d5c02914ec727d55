/*
 * Finds CSS-style hex color codes in text and splits each one into red, green, blue and alpha
 * bytes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Notchbox.Core;

public sealed class HexColor
{
    /// <summary>
    /// Longer digit runs are tried first, and the lookarounds reject a "#" preceded by a word
    /// character, "/" or "#", or followed by a word character. So "#1234567" is not read as
    /// "#123456".
    /// </summary>
    static readonly Regex Pattern = new(@"(?<![\p{L}\p{N}_/#])#([0-9a-fA-F]{8}|[0-9a-fA-F]{6}|[0-9a-fA-F]{4}|[0-9a-fA-F]{3})(?![\p{L}\p{N}_])", RegexOptions.Compiled);

    public byte Red { get; private set; }
    public byte Green { get; private set; }
    public byte Blue { get; private set; }
    public byte Alpha { get; private set; }
    public string Code { get; private set; } = "";

    public static IReadOnlyList<HexColor> Find(string text, int limit = 4)
    {
        var result = new List<HexColor>();
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // A limit of zero or less gives an empty list.
        if (limit <= 0) return result;
        foreach (Match match in Pattern.Matches(text))
        {
            if (!seen.Add(match.Value)) continue;
            var digits = match.Groups[1].Value;
            // Short forms double each digit: "F0A" becomes "FF00AA", and "F0A8" becomes
            // "FF00AA88".
            if (digits.Length <= 4) digits = string.Concat(digits.Select(c => new string(c, 2)));
            var value = uint.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var hasAlpha = digits.Length == 8;
            // With eight digits, the last byte is alpha. For example, FF00AA88 gives RGB FF00AA
            // and alpha 0x88. Six digits give full opacity.
            var rgb = hasAlpha ? value >> 8 : value;
            result.Add(new() { Code = match.Value.ToUpperInvariant(), Red = (byte)(rgb >> 16), Green = (byte)(rgb >> 8), Blue = (byte)rgb,
                Alpha = hasAlpha ? (byte)value : (byte)255 });
            if (result.Count == limit) break;
        }
        return result;
    }
}
