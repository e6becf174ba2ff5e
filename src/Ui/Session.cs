using Binder.Core;

namespace Binder.Ui;

/// <summary>
/// State.
/// </summary>
public static class Session
{
    /// <summary>
    /// The database of settings, presets and history.
    /// </summary>
    public static Db? Data;
}
