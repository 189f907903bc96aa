// Stand-in for the IBKR C# API (see EClientSocket.cs): what the bridge reads from a contractDetails
// callback. A feed file writes it as MinTick=0.25;MarketRuleIds=26,32.
namespace IBApi;

public class ContractDetails
{
    public double MinTick { get; set; }
    public string MarketRuleIds { get; set; }
}
