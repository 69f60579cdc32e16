using System.Collections.Generic;
using IaxTest;

namespace AllStarDesktop;

/// <summary>
/// One frame of session state for every skin face.
/// </summary>
internal sealed record FaceState(
    string ModeTag,
    bool Connected,
    SessionState State,
    string BigName,
    string BigNode,
    string Route,
    string StatusLine,
    string Rtt,
    string LinkedFor,
    bool Registered,
    bool FullDuplex,
    bool Footswitch,
    bool MonitorOnly,
    bool Keyed,
    string LevelText,
    string LogTail,
    // The line's occupants.
    string LinkedSummary,
    IReadOnlyList<string> LinkedLines,
    int LinkedCount,
    // The memories, as (Label, Node).
    IReadOnlyList<(string Label, string Node)> Memories,
    string ActiveNode);
