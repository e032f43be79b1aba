using System.Windows;
using System.Windows.Media;

namespace BridaRia.App.Services;

/// <summary>
/// Diagnostics for the render path. WPF runs on Direct3D when <see cref="RenderCapability.Tier"/>
/// is <c>2 &lt;&lt; 16</c>; at tier 0 everything is composited in software.
/// </summary>
public static class RenderQuality
{
    /// <summary>2 is hardware Direct3D, 1 is partial acceleration, 0 is software rendering.</summary>
    public static int Tier => RenderCapability.Tier >> 16;

    /// <summary>
    /// Only tier 0 counts as software; tier 1 (partial acceleration) is reported as accelerated.
    /// </summary>
    public static bool IsSoftwareRendering => Tier == 0;

    public static string Describe() => $"Nivel de render {Tier}" + (IsSoftwareRendering ? " (sin aceleración de hardware)" : "");

    /// <summary>
    /// Removes effects such as drop shadows from a visual tree.
    /// </summary>
    public static void StripEffects(DependencyObject root)
    {
        // Only elements already in the visual tree are reached; content added later keeps its
        // effects, so call this after the tree is built.
        if (root is UIElement { Effect: not null } element)
        {
            element.Effect = null;
        }

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            StripEffects(VisualTreeHelper.GetChild(root, i));
        }
    }
}
