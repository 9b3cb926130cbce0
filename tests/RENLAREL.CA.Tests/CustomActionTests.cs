using System.IO;
using RENLAREL.CA;
using RENLAREL.CA.Data;
using Xunit;

public class CustomActionTests
{
    [Fact]
    public void DeferredActionsReadTheSettingsSavedByTheImmediateAction()
    {
        var path = Path.Combine(Path.GetTempPath(), "RENLARELSessionProperties");
        File.WriteAllText(path, "{\"ServiceName\":\"RENLAREL Test\",\"AccountType\":1,\"Urls\":[\"https://0.0.0.0:8443\"],\"Theme\":{\"ThemeColor\":\"#ffc73b\"}}");

        var settings = SettingsHelper.GetSettings();

        Assert.Equal("RENLAREL Test", settings.ServiceName);
        Assert.Equal(AccountType.ADManagedServiceAccount, settings.AccountType);
        Assert.Equal("https://0.0.0.0:8443", Assert.Single(settings.Urls));
        Assert.Equal("#ffc73b", settings.Theme.ThemeColor);
    }

    [Fact]
    public void CommandWithNonZeroExitCodeFails()
    {
        Assert.True(Cmd.Execute("dotnet", "--version", Path.GetTempPath(), null).Status.Success);
        Assert.False(Cmd.Execute("dotnet", "no-such-command", Path.GetTempPath(), null).Status.Success);
    }
}
