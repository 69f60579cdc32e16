/*
 * Both enums number their members from zero, in declared order.
 */
namespace AllStarDesktop;

internal enum FaceAction
{
    Link,
    Status,
    Monitor,
    Unlink,
    Level,
    Setup,
    MicTest,
    AllLinks
}

/// <summary>
/// An unset PttLook defaults to Off.
/// </summary>
internal enum PttLook { Off, Idle, Keyed, Blocked }
