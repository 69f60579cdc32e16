/*
 * A favorite is a plain JSON-serialized pair; ToString is its display text.
 */
using System.Text.Json.Serialization;

namespace IaxTest;

// One node on the local Favorites list. `Node` is the AllStar node number as
// typed. `Label` is an optional callsign or nickname, shown next to the number.
public sealed class FavoriteNode
{
    /// <summary>
    /// For example, Node "2000" with Label "Net" shows "2000 Net", and an empty Label shows just
    /// "2000".
    /// </summary>
    public override string ToString() => Label.Length > 0 ? Node + " " + Label : Node;

    public string Node { get; set; } = "";
    public string Label { get; set; } = "";
}
