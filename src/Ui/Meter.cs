using System.Windows;
using System.Windows.Controls;

namespace Binder.Ui;

/// <summary>A progress bar of the given height.</summary>
public sealed class Meter : Border
{
    // The bar and the rest share the width as two star columns, percent to 100 - percent.
    readonly ColumnDefinition _done = new() { Width = new GridLength(0, GridUnitType.Star) };
    readonly ColumnDefinition _left = new() { Width = new GridLength(100, GridUnitType.Star) };

    public Meter(double height)
    {
        Height = height;
        CornerRadius = new CornerRadius(height / 2);
        Background = Kit.Line;
        var bar = new Border { Background = Kit.Accent, CornerRadius = CornerRadius };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(_done);
        grid.ColumnDefinitions.Add(_left);
        grid.Children.Add(bar);
        Child = grid;
    }

    /// <summary>How far along, in percent from 0 to 100.</summary>
    public void Set(double percent)
    {
        percent = Math.Clamp(percent, 0, 100);
        _done.Width = new GridLength(percent, GridUnitType.Star);
        _left.Width = new GridLength(100 - percent, GridUnitType.Star);
    }
}
