/*
 * The CYD display: the session sends its spectrum to the display's serial port through CydSender.
 */
namespace IaxTest;

public sealed partial class Session
{
    public string CydStatus => throw new NotImplementedException();
    public void StartCyd(string port) => throw new NotImplementedException();
    public void StopCyd() => throw new NotImplementedException();
}
