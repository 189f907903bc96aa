// Stand-in for the IBKR C# API (see EClientSocket.cs): the callbacks IbkrCallbackRouter.Handle
// dispatches, with the argument order it reads. Written from those callers alone.
namespace IBApi;

public interface EWrapper
{
    void nextValidId(int orderId);
    void managedAccounts(string accountsList);
    void connectAck();
    void connectionClosed();
    void error(string str);
    void error(int id, int errorCode, string errorMsg, string advancedOrderRejectJson);
    void error(int id, long errorTime, int errorCode, string errorMsg, string advancedOrderRejectJson);
    void marketDataType(int reqId, int marketDataType);
    void contractDetails(int reqId, ContractDetails contractDetails);
    void contractDetailsEnd(int reqId);
    void marketRule(int marketRuleId, PriceIncrement[] priceIncrements);
    /// <summary>
    /// tickPrice here takes three arguments; the IBKR EWrapper's tickPrice also takes a TickAttrib,
    /// which this stub leaves out.
    /// </summary>
    void tickPrice(int tickerId, int field, double price);
    void tickSize(int tickerId, int field, decimal size);
    void tickByTickAllLast(int reqId, int tickType, long time, double price, decimal size);
    void tickByTickBidAsk(int reqId, long time, double bidPrice, double askPrice, decimal bidSize, decimal askSize);
    void updateMktDepth(int tickerId, int position, int operation, int side, double price, decimal size);
    void updateMktDepthL2(int tickerId, int position, string marketMaker, int operation, int side, double price, decimal size, bool isSmartDepth);
}
