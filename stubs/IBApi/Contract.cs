// Stand-in for the IBKR C# API (see EClientSocket.cs): the properties the bridge's CreateContract sets.
namespace IBApi;

public class Contract
{
    public string Symbol { get; set; }
    public string SecType { get; set; }
    public string Exchange { get; set; }
    public string Currency { get; set; }
    public string PrimaryExch { get; set; }
    public string LastTradeDateOrContractMonth { get; set; }
    public string LocalSymbol { get; set; }
    public string TradingClass { get; set; }
}
