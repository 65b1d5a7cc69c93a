/*
 * Appends controls to a stack panel in order and returns that same panel, so calls can be chained.
 */
using Avalonia.Controls;

namespace JalveTix;

internal static class LayoutExtensions
{
    public static StackPanel With(this StackPanel panel, IEnumerable<Control> controls)
    {
        foreach (var control in controls) panel.Children.Add(control);
        return panel;
    }
}
