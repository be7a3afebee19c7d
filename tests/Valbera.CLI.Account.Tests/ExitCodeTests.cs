using Valbera.CLI;

namespace Valbera.CLI.Account.Tests;

/// <summary>How Main reports the installer's own commands on an installer install in text mode: 0, or 1 for any failure.</summary>
public class ExitCodeTests
{
    [Theory]
    [InlineData(0, 0, "version")]
    [InlineData(2, 1, "register", "")]
    [InlineData(6, 1, "unregister")]
    public void InstallerCommandReportsFailureAsOne(int code, int expected, params string[] args)
        => Assert.Equal(expected, ExitCode.ForChannel(code, args, InstallChannelKind.Installer, "cli"));
}
