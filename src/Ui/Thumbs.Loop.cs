namespace Binder.Ui
{
    public static partial class Thumbs
    {
        private static void Loop() => throw new NotImplementedException("issue 7");
    }
}
