namespace Binder.Pdf;

public static class Dress
{
    public static bool Printable(string text) => throw new NotImplementedException("issue 5");
}
