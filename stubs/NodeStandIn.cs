/*
 * STAND-IN for an AllStar node: its IAX2 port (NodeIax) and its AMI port (NodeAmi), started
 * together by "stubs node".
 */
namespace Stubs;

public sealed class NodeStandIn(NodeIax iax, NodeAmi ami) : IDisposable
{
    public NodeIax Iax => iax;
    public NodeAmi Ami => ami;

    public static NodeStandIn Start(Func<string, string, string> opt) => new(NodeIax.Start(opt), NodeAmi.Start(opt));

    public void Dispose()
    {
        iax.Dispose();
        ami.Dispose();
    }
}
