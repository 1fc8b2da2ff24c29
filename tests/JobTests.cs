namespace IxreTra.Tests;

public class JobTests(Harness h) : IClassFixture<Harness>
{
    [Fact]
    public void StartCreatesPairingAndPhoneClaimsIt()
    {
        var (form, phone) = h.Paired();
        Assert.False(h.Ui(() => h.Find<TextBox>(form, _ => true).Visible));
        h.Exit(form);
    }
}
