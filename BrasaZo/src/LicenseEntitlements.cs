/*
 * Lists the licensable features and the license states; neither enum sets explicit values, so each
 * numbers its members from 0 in order.
 */
namespace BrasaZo
{
    internal enum LicenseFeature
    {
        LiveBridge,
        AggDom,
        ReplayArchive,
        MultiInstrument,
        AdvancedRendering,
    }

    internal enum LicenseState
    {
        NotActivated,
        Trial,
        Active,
        Expired,
        OfflineGrace,
        DeviceLimitReached,
        ServerUnavailable,
        Invalid,
    }
}
