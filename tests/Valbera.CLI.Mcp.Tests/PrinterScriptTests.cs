/*
 * Checks the PowerShell text that VirtualPrinterService builds for adding and removing printers,
 * without running it. The printer names contain apostrophes so the tests can see how they are
 * quoted.
 */
using Valbera.Platform.Windows;

namespace Valbera.CLI.Mcp.Tests;

/// <summary>
/// The PowerShell that <c>lordaza printers add|remove</c> hands to Windows (PrintersCommand -> VirtualPrinterService):
/// built here, run only on Windows.
/// </summary>
public class PrinterScriptTests
{
    [Fact]
    public void TheAddScriptNamesThePrinterAndItsIppUrl()
    {
        var script = VirtualPrinterService.AddScript("Valbera – Rose's PDF", "http://127.0.0.1:8631/ipp/rose", "S-1-5-21-100-200-300-1001");

        // PowerShell single-quoted strings write a quote as two quotes, so Rose's becomes Rose''s.
        Assert.Contains("Add-Printer -Name 'Valbera – Rose''s PDF' -IppURL 'http://127.0.0.1:8631/ipp/rose'", script);
        Assert.Contains("Set-Printer -Name 'Valbera – Rose''s PDF' -PermissionSDDL '", script);
        // The SID passed in appears inside the permission string.
        Assert.Contains("(A;;SWRC;;;S-1-5-21-100-200-300-1001)", script);
        Assert.Contains($"Get-PrinterDriver -Name '{VirtualPrinterService.IppClassDriver}'", script);
    }

    [Fact]
    public void TheRemoveScriptNamesEachPrinter()
    {
        // The second name holds a typographic apostrophe (U+2019), which is doubled just like a
        // plain one.
        var script = VirtualPrinterService.RemoveScript(["Valbera – Office", "Valbera – Rose\u2019s"]);

        // The script has one Remove-Printer line per name, each ending in Environment.NewLine, so
        // the expected text follows the platform's line endings.
        Assert.Equal(
            "Remove-Printer -Name 'Valbera – Office' -ErrorAction SilentlyContinue" + Environment.NewLine
            + "Remove-Printer -Name 'Valbera – Rose\u2019\u2019s' -ErrorAction SilentlyContinue" + Environment.NewLine,
            script);
    }
}
