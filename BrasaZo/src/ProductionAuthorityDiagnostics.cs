/*
 * Counts authority and render failures in process-wide counters that other code increments only
 * while diagnostics are enabled, and hands them out together as one snapshot struct.
 * Configure(true) zeroes every counter and then turns counting on; Configure(false) only turns it
 * off, so the last totals stay readable through Snapshot. The trade-anchor, buffer and projection
 * recorders each also bump the overall invalid-result counter, so it holds those three causes plus
 * direct RecordInvalidAuthorityResult calls, while render exceptions are counted apart. Every
 * update and read goes through Interlocked, so no 64-bit count is read half-written.
 */
using System.Threading;

namespace BrasaZo
{
    /// <summary>
    /// Holds the counts as read by one Snapshot call; each field is read atomically on its own, so
    /// the five values need not come from the same instant.
    /// </summary>
    internal readonly struct ProductionAuthorityDiagnosticsSnapshot
    {
        /// <summary>
        /// Total of all invalid authority results, sub-causes included: one trade-anchor miss plus
        /// one direct invalid result gives 2 here and 1 in TradeAnchorMissingCount.
        /// </summary>
        internal readonly long AuthorityInvalidResultCount;
        internal readonly long TradeAnchorMissingCount;
        internal readonly long BufferAuthorityInvalidCount;
        internal readonly long ProjectionContractFailureCount;
        internal readonly long RenderExceptionCount;

        internal ProductionAuthorityDiagnosticsSnapshot(
            long authorityInvalidResultCount,
            long tradeAnchorMissingCount,
            long bufferAuthorityInvalidCount,
            long projectionContractFailureCount,
            long renderExceptionCount)
        {
            AuthorityInvalidResultCount = authorityInvalidResultCount;
            TradeAnchorMissingCount = tradeAnchorMissingCount;
            BufferAuthorityInvalidCount = bufferAuthorityInvalidCount;
            ProjectionContractFailureCount = projectionContractFailureCount;
            RenderExceptionCount = renderExceptionCount;
        }
    }

    internal static class ProductionAuthorityDiagnostics
    {
        /// <summary>
        /// Volatile so recording threads see a change made by Configure without taking a lock.
        /// </summary>
        private static volatile bool enabled;
        private static long authorityInvalidResultCount;
        private static long tradeAnchorMissingCount;
        private static long bufferAuthorityInvalidCount;
        private static long projectionContractFailureCount;
        private static long renderExceptionCount;

        internal static bool Enabled => enabled;

        internal static void Configure(bool value)
        {
            if (value)
            {
                Interlocked.Exchange(ref authorityInvalidResultCount, 0);
                Interlocked.Exchange(ref tradeAnchorMissingCount, 0);
                Interlocked.Exchange(ref bufferAuthorityInvalidCount, 0);
                Interlocked.Exchange(ref projectionContractFailureCount, 0);
                Interlocked.Exchange(ref renderExceptionCount, 0);
                // Set only after the reset, so counting restarts from zero.
                enabled = true;
                return;
            }

            enabled = false;
        }

        internal static void RecordInvalidAuthorityResult()
        {
            if (enabled)
                Interlocked.Increment(ref authorityInvalidResultCount);
        }

        internal static void RecordTradeAnchorMissing()
        {
            if (!enabled)
                return;
            Interlocked.Increment(ref authorityInvalidResultCount);
            Interlocked.Increment(ref tradeAnchorMissingCount);
        }

        internal static void RecordBufferAuthorityInvalid()
        {
            if (!enabled)
                return;
            Interlocked.Increment(ref authorityInvalidResultCount);
            Interlocked.Increment(ref bufferAuthorityInvalidCount);
        }

        internal static void RecordProjectionContractFailure()
        {
            if (!enabled)
                return;
            Interlocked.Increment(ref authorityInvalidResultCount);
            Interlocked.Increment(ref projectionContractFailureCount);
        }

        internal static void RecordRenderException()
        {
            if (enabled)
                Interlocked.Increment(ref renderExceptionCount);
        }

        internal static ProductionAuthorityDiagnosticsSnapshot Snapshot()
        {
            return new ProductionAuthorityDiagnosticsSnapshot(
                Interlocked.Read(ref authorityInvalidResultCount),
                Interlocked.Read(ref tradeAnchorMissingCount),
                Interlocked.Read(ref bufferAuthorityInvalidCount),
                Interlocked.Read(ref projectionContractFailureCount),
                Interlocked.Read(ref renderExceptionCount));
        }
    }
}
