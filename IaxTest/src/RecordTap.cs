/*
 * Voice-path frames go to whichever recorder Active holds; with none set, Rx and Tx do nothing.
 */
namespace IaxTest;

// Static handle from the voice path into the active recorder.
public static class RecordTap
{
    /// <summary>
    /// Volatile makes a recorder set or cleared on one thread visible to the audio threads without
    /// a lock.
    /// </summary>
    static volatile NetRecorder? active;
    public static NetRecorder? Active { get => active; set => active = value; }
    public static void Rx(short[] frame) => active?.PutRx(frame);
    public static void Tx(short[] frame) => active?.PutTx(frame);
}
