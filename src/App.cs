using System.Windows;

namespace Binder;

public sealed class App : Application
{
    public static bool ThemeForced => throw new NotImplementedException("issue 7");
    public void InitializeComponent() => throw new NotImplementedException("issue 7");
}
