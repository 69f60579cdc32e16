/*
 * What ScheduleRules.Decide tells the scheduler to do about one schedule entry.
 */
namespace IaxTest;

public enum ScheduleAction
{
    RecordHere,       // already on the net's node
    Wait,             // mid-switch or keyed: try again next second
    SkipNoProfile,    // not connected and no profile to connect with
    SkipIaxProfile,   // the profile can't call another node
    Connect,          // not connected: connect to the net's node
    SkipBusy,         // connected elsewhere and not allowed to switch
    Switch,           // hang up and connect to the net's node
}
