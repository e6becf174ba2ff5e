using System.Windows.Controls;

namespace Binder.Ui;

// A page of the main window. Every page is a UserControl; `Invalidate` marks it stale so the next `Catch`
// refreshes it once.

public abstract class PageBase : UserControl
{
    /// <summary>
    /// Starts stale so the first Catch always refreshes.
    /// </summary>
    private bool _stale = true;

    public abstract string Title { get; }

    // Pages that should stretch to fill the column (the workspace) report true; normal pages size
    // themselves.
    public virtual bool Fills => false;

    public virtual void Shown() { }

    public virtual void Stage() { }

    public virtual void Refresh() { }

    public void Invalidate() => _stale = true;

    /// <summary>
    /// Refresh runs only while stale, and the flag is cleared before Refresh so one Invalidate
    /// gives at most one refresh.
    /// </summary>
    public void Catch()
    {
        if (!_stale) return;
        _stale = false;
        Refresh();
    }
}
