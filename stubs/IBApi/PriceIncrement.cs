// Stand-in for the IBKR C# API (see EClientSocket.cs): one band of a marketRule callback. A feed
// file writes a rule's bands as lowEdge:increment pairs, such as 0:0.01;1000:0.05.
namespace IBApi;

public class PriceIncrement
{
    public double LowEdge { get; set; }
    public double Increment { get; set; }
}
