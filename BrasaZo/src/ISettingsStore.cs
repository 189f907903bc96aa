/*
 * Loads and saves overlay settings as one whole object.
 */
namespace BrasaZo
{
    internal interface ISettingsStore
    {
        OverlaySettings Load();
        void Save(OverlaySettings settings);
    }
}
