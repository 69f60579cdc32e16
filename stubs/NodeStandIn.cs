/*
 * STAND-IN for an AllStar node: its IAX2 port (NodeIax) and its AMI port (NodeAmi), started
 * together by "stubs node". Each change to the AMI's link list goes to the called clients as
 * app_rpt's link-list text.
 */
namespace Stubs;

public sealed class NodeStandIn(NodeIax iax, NodeAmi ami) : IDisposable
{
    public NodeIax Iax => iax;
    public NodeAmi Ami => ami;

    public static NodeStandIn Start(Func<string, string, string> opt)
    {
        var node = new NodeStandIn(NodeIax.Start(opt), NodeAmi.Start(opt));
        node.Ami.LinksChanged += node.Iax.SendTextToAll;
        return node;
    }

    public void Dispose()
    {
        iax.Dispose();
        ami.Dispose();
    }
}
