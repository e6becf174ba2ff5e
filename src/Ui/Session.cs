using Binder.Core;

namespace Binder.Ui;

/// <summary>
/// State.
/// </summary>
public static class Session
{
    /// <summary>
    /// Database for folders, inventory, etc.
    /// </summary>
    public static Db? Data;
}
