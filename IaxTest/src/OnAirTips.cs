/*
 * Short on-air etiquette lines, most important first: the big-hub reminder shows the first five,
 * Setup shows them all.
 */
namespace IaxTest;

public static class OnAirTips
{
    public static IReadOnlyList<string> Points { get; } =
    [
        "Listen first: wait a few seconds to be sure no one else is talking before you key up.",
        "Say your callsign when you start and at least every ten minutes.",
        "After keying, pause a second before talking so every linked node has opened up.",
        "Leave a gap between overs so others can break in, especially for emergency traffic.",
        "Keep each transmission short: a long over ties up every node on the hub.",
        "Check your level first; too loud or too quiet is heard across the whole network.",
        "Don't link or unlink other nodes while a conversation is going on.",
        "Use monitor-only when you just want to listen.",
    ];
}
