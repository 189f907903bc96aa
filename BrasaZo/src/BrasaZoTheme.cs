using System.Windows;
using System.Windows.Media;

namespace BrasaZo;

/// <summary>
/// The dark theme's brushes, kept as resources in App.xaml.
/// </summary>
internal static class BrasaZoTheme
{
    internal static Brush Brush(string resourceKey) => (Brush)Application.Current.FindResource(resourceKey);
}
