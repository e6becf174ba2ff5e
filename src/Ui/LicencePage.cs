namespace Binder.Ui;

public sealed class LicencePage : PageBase
{
    public LicencePage() => throw new NotImplementedException("issue 3");
    public override string Title => "Licence";
}
