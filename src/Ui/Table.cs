using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Binder.Ui;

/// <summary>Rows of text under a header, in columns sharing the width by their relative widths.
/// A column marked Right has its text set against its right edge.</summary>
public sealed class Table : Border
{
    readonly (string Header, double Width, bool Right)[] _columns;
    readonly Grid _grid = new();

    public Table(params (string Header, double Width, bool Right)[] columns)
    {
        _columns = columns;
        foreach (var c in columns) _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
        Child = _grid;
    }

    /// <summary>Shows these rows in place of the last ones; colour picks a cell's brush by row and
    /// column (the text colour when null); empty is said when there are no rows.</summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush>? colour, string empty)
    {
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();
        // Columns that all have an empty header get no header line.
        if (_columns.Any(c => c.Header.Length > 0))
        {
            Line(_columns.Select(c => c.Header).ToArray(), _ => Kit.Dim, true);
            var rule = new Border { BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetColumnSpan(rule, _columns.Length);
            _grid.Children.Add(rule);
        }
        if (rows.Count == 0)
        {
            var none = Kit.T(empty, 12.5, Kit.Dim);
            none.Margin = new Thickness(0, 6, 0, 0);
            Grid.SetRow(none, _grid.RowDefinitions.Count);
            Grid.SetColumnSpan(none, _columns.Length);
            _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _grid.Children.Add(none);
        }
        for (var r = 0; r < rows.Count; r++)
        {
            var at = r;
            Line(rows[r], c => colour?.Invoke(at, c) ?? Kit.Fg, false);
        }
    }

    void Line(string[] cells, Func<int, Brush> brush, bool header)
    {
        var row = _grid.RowDefinitions.Count;
        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < _columns.Length && c < cells.Length; c++)
        {
            var text = Kit.T(cells[c], header ? 12 : 12.5, brush(c), header);
            text.TextAlignment = _columns[c].Right ? TextAlignment.Right : TextAlignment.Left;
            text.Margin = new Thickness(c == 0 ? 0 : 12, header ? 0 : 6, 0, header ? 6 : 0);
            Grid.SetRow(text, row);
            Grid.SetColumn(text, c);
            _grid.Children.Add(text);
        }
    }
}
