/*
 * A session's connection state; Idle is the default.
 */
namespace IaxTest;

public enum SessionState { Idle, Connecting, Connected, Closing, ErrorState }
