using System.Collections.Generic;

namespace BrasaZo
{
    /// <summary>
    /// The inspection records of the trade markers one frame drew.
    /// </summary>
    internal sealed class TradeMarkerInspectionRecordSet
    {
        private readonly List<TradeMarkerInspectionRecord> records = new List<TradeMarkerInspectionRecord>(256);

        internal void Add(TradeMarkerInspectionRecord record) => records.Add(record);
    }
}
