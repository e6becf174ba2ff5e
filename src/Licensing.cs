using Mint.Client;

namespace Binder;

public static class Licensing
{
    public static void Reload() => throw new NotImplementedException("issue 3");
    public static bool Full => throw new NotImplementedException("issue 3");
    public static LicenceClient Client => throw new NotImplementedException("issue 3");
    public static LicenceStatus Status => throw new NotImplementedException("issue 3");
    public static string ShortLabel(LicenceStatus status) => throw new NotImplementedException("issue 3");
    public static event Action? Changed;
    public static string StoreUrl => throw new NotImplementedException("issue 3");
    public static void Set(LicenceStatus status) => throw new NotImplementedException("issue 3");
    public static string Version => throw new NotImplementedException("issue 3");
}
