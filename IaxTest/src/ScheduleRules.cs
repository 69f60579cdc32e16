/*
 * Turns one schedule entry's situation into an action by running ordered checks, where the first
 * match wins: on target, mid-switch, not connected, busy policy, node count, usable profile, then
 * keyed. SwitchProfile picks the same profile that Decide checks when it chooses Switch.
 */
using System;

namespace IaxTest;

/// <summary>
/// What to do about a schedule entry, given what the app is doing and what is connected.
///
/// Pure -- it looks at nothing and starts nothing.
/// </summary>
public static class ScheduleRules
{
    /// <summary>
    /// Decides what to do about one schedule entry.
    /// </summary>
    public static ScheduleAction Decide(bool connected, bool changing, bool onTarget,
        bool callsAnyNode, bool keyed, NodeProfile? profile, NodeProfile? connectedProfile, string whenBusy)
    {
        // This check comes first, so being on target gives RecordHere even while changing or
        // keyed.
        if (onTarget)
        {
            return ScheduleAction.RecordHere;
        }

        // Mid-switch, either way.
        if (changing)
        {
            return ScheduleAction.Wait;
        }

        if (!connected)
        {
            if (profile == null)
            {
                return ScheduleAction.SkipNoProfile;
            }
            if (!profile.CallsAnyNode)
            {
                return ScheduleAction.SkipIaxProfile;
            }
            return ScheduleAction.Connect;
        }

        // Anything but "switch" means miss, so a typo cannot drop the connection.
        if (!whenBusy.Equals("switch", StringComparison.OrdinalIgnoreCase))
        {
            return ScheduleAction.SkipBusy;
        }

        // Even with whenBusy "Switch", a false callsAnyNode still gives SkipBusy.
        if (!callsAnyNode)
        {
            return ScheduleAction.SkipBusy;
        }

        // Without a usable profile of its own, the connected node's profile is used.
        var target = profile != null && profile.CallsAnyNode ? profile : connectedProfile;
        if (target == null || !target.CallsAnyNode)
        {
            return ScheduleAction.SkipIaxProfile;
        }
        // Keyed is checked after the profile, so a keyed station with no usable target gets
        // SkipIaxProfile, not Wait.
        if (keyed)
        {
            return ScheduleAction.Wait;
        }
        return ScheduleAction.Switch;
    }

    /// <summary>
    /// The profile to switch to -- or, with none of its own, the one already running on
    /// the connected node.
    /// </summary>
    public static NodeProfile? SwitchProfile(NodeProfile? profile, NodeProfile connectedProfile)
    {
        // Unlike Decide, this does not check whether connectedProfile calls any node.
        if (profile == null || !profile.CallsAnyNode)
        {
            return connectedProfile;
        }
        return profile;
    }
}
