using System.Windows.Media;

namespace Jalmera.Presentation;

/// <summary>
/// The Windows system symbols: never bundled, remote or semantically
/// ambiguous.
/// </summary>
internal static class IconFont
{
    /// <summary>
    /// WPF tries each family in the comma-separated list in turn, so the MDL2 set serves systems
    /// that lack the Fluent one.
    /// </summary>
    public const string Families = "Segoe Fluent Icons, Segoe MDL2 Assets";
    public static readonly FontFamily Family = new(Families);
}
