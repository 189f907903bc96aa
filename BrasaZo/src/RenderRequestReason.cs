namespace BrasaZo;

/// <summary>
/// Why a render was requested.
/// </summary>
internal enum RenderRequestReason
{
    Settings,
    LiveData,
}
