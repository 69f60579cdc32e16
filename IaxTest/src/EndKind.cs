/*
 * How a call ended, as ReconnectPlan and NodeLinkRetry read it.
 */
namespace IaxTest;

public enum EndKind
{
    Ended,      // hung up or dropped
    Busy,       // the far end was busy
    Refused,    // rejected: a wrong secret, an unknown user or node
}
