namespace BrasaZo;

internal static class ProductIdentity
{
    /// <summary>
    /// The assembly version as major.minor.build, for example 1.0.0.
    /// </summary>
    internal static string Version => typeof(ProductIdentity).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
