// Stand-in for the IBKR C# API (see EClientSocket.cs). The bridge names this type only to hand an
// empty List<TagValue> to reqMktData and reqMarketDepth, so it has no members.
namespace IBApi;

public class TagValue
{
}
