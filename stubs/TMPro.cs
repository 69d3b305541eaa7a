// Stand-in for TextMeshPro (TMPro): a text field and font assets that know which characters they cover.
using System.Linq;
using UnityEngine;

namespace TMPro;

public class TMP_FontAsset : Object
{
    private readonly (int From, int To)[] ranges;
    public TMP_FontAsset(string name, params (int From, int To)[] ranges) { this.name = name; this.ranges = ranges; }

    /// <summary>True when every character of the text has a glyph in this font; the others are listed.</summary>
    public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks, bool tryAddCharacter)
    {
        missingCharacters = text.Where(c => !char.IsControl(c) && !ranges.Any(r => c >= r.From && c <= r.To)).Select(c => (uint)c).Distinct().ToArray();
        return missingCharacters.Length == 0;
    }
}

public class TMP_Text : MonoBehaviour
{
    public TMP_FontAsset font { get; set; }
    public string text { get; set; }
}
