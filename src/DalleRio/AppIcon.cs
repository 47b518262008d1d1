/*
 * A control that exposes a Geometry and a stroke weight (default 1.65) as dependency properties,
 * so styles and templates can bind to them. Named creates a square icon from a geometry stored in
 * the application resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalleRio;

public sealed class AppIcon : Control
{
    public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
        nameof(Data), typeof(Geometry), typeof(AppIcon));

    public static readonly DependencyProperty StrokeWeightProperty = DependencyProperty.Register(
        nameof(StrokeWeight), typeof(double), typeof(AppIcon), new PropertyMetadata(1.65));

    public Geometry Data
    {
        get => (Geometry)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public double StrokeWeight
    {
        get => (double)GetValue(StrokeWeightProperty);
        set => SetValue(StrokeWeightProperty, value);
    }

    /// <summary>
    /// FindResource throws when the key is missing, and the cast fails if the resource is not a
    /// Geometry.
    /// </summary>
    internal static AppIcon Named(string key, double size = 20) =>
        new() { Data = (Geometry)Application.Current.FindResource(key), Width = size, Height = size };
}
