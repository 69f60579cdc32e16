/*
 * The spectrum's settings defaults: the node's received audio, drawn as bars.
 */
namespace IaxTest;

public static class DafSpectrum
{
    public const string FromDownlink = "rx";
    public const string DayView = "bars";
}
