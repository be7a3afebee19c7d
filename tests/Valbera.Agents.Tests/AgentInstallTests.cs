/*
 * Tests add Valbera to agent configs and take it out again inside a temporary home folder, using a
 * Linux AgentEnvironment rooted there and an installer with a fixed MCP command and the skill
 * markdown. Most tests plan changes, apply only those that will write, assert that each one
 * succeeded, then check that uninstall leaves the user's file exactly as it was. One test goes
 * through the lordaza command line instead and sets static overrides that it resets in a finally
 * block. Another calls TomlConfigEditor.Remove directly on a tricky table order.
 */
using System.Text.Json;
using Valbera.CLI;
using Valbera.Core.Agents;

namespace Valbera.Agents.Tests;

/// <summary>
/// Adding Valbera to agents and taking it out again, in a home folder made for each test.
/// </summary>
public class AgentInstallTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "valbera-agents-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Only IOException is swallowed; any other error while cleaning up still fails the test.
        try { Directory.Delete(_home, true); } catch (IOException) { }
    }

    /// <summary>
    /// A new environment is built on each access, with its config, app data and manifest paths all
    /// under _home.
    /// </summary>
    private AgentEnvironment Environment => new()
    {
        Os = AgentOs.Linux, Home = _home, AppData = Path.Combine(_home, ".config"), ManifestFile = Path.Combine(_home, "valbera", "agents.json")
    };

    private AgentInstaller Installer() => new(Environment, new McpServerCommand("/opt/valbera/lordaza", ["mcp"]), AgentReadme.SkillMarkdown());

    private string Write(string relative, string text)
    {
        var path = Path.Combine(_home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Only writing changes are applied, so planned entries such as Foreign ones are skipped; each
    /// applied change must report Ok, and its Error is shown on failure.
    /// </summary>
    private static void Run(AgentInstaller installer, IEnumerable<PlannedChange> plan)
        => Assert.All(installer.Apply(plan.Where(c => c.WillWrite)), a => Assert.True(a.Ok, a.Error));

    private IEnumerable<PlannedChange> Add(AgentInstaller installer, string agent, AgentIntegrationKind kind)
        => installer.PlanInstall([new AgentSelection(agent, [kind])]);

    [Fact]
    public async Task Agent_install_then_uninstall_leaves_a_json_config_as_it_was()
    {
        // The comment line and the "other" server check that install and uninstall keep content
        // the CLI does not own.
        const string original = "{\n  // mine\n  \"theme\": \"dark\",\n  \"mcpServers\": {\n    \"other\": { \"command\": \"other\" }\n  }\n}\n";
        var file = Write(".cursor/mcp.json", original);
        // The overrides are static and shared by the whole process, so the finally block resets
        // them even if an assertion fails.
        AgentCommand.EnvironmentOverride = Environment;
        AgentCommand.McpCommandOverride = new McpServerCommand("/opt/valbera/lordaza", ["mcp"]);
        try
        {
            var (exit, stdout, _) = await Lordaza.RunAsync("agent", "install", "--agent", "cursor", "--yes", "--json");
            Assert.Equal(0, exit);
            using (var document = JsonDocument.Parse(stdout))
                Assert.True(document.RootElement.GetProperty("saved").GetBoolean());
            Assert.Contains("\"valbera\"", File.ReadAllText(file));
            Assert.Contains("\"other\"", File.ReadAllText(file));

            (exit, _, _) = await Lordaza.RunAsync("agent", "uninstall", "--agent", "cursor", "--yes", "--json");
            Assert.Equal(0, exit);
            Assert.Equal(original, File.ReadAllText(file));
            // Uninstall must leave no backup files next to the config.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(file)!, "*.bak*"));
        }
        finally
        {
            AgentCommand.EnvironmentOverride = null;
            AgentCommand.McpCommandOverride = null;
        }
    }

    [Fact]
    public void Install_then_uninstall_leaves_a_toml_config_as_it_was()
    {
        const string original = "model = \"o3\"\n\n[mcp_servers.other]\ncommand = \"other\"\n";
        var file = Write(".codex/config.toml", original);
        var installer = Installer();

        Run(installer, Add(installer, "codex", AgentIntegrationKind.Mcp));
        Assert.Contains("[mcp_servers.valbera]", File.ReadAllText(file));

        Run(installer, installer.PlanUninstall(["codex"]));
        Assert.Equal(original, File.ReadAllText(file));
    }

    [Fact]
    public void Removing_the_toml_table_keeps_a_table_that_follows_it_before_a_later_valbera_header()
    {
        // Two valbera headers with a foreign table between them: removal must stop at
        // [mcp_servers.other] and keep it, instead of treating everything up to the later valbera
        // header as part of the valbera table.
        const string text = "[mcp_servers.valbera]\ncommand = \"lordaza\"\n\n[mcp_servers.other]\ncommand = \"other\"\n\n[mcp_servers.valbera.env]\nKEY = \"1\"\n";

        var left = TomlConfigEditor.Remove(text).Text;

        Assert.Contains("[mcp_servers.other]\ncommand = \"other\"\n", left);
        Assert.DoesNotContain("command = \"lordaza\"", left);
    }

    [Fact]
    public void A_valbera_entry_the_cli_did_not_write_stays_through_install_and_uninstall()
    {
        const string original = "{\n  \"mcpServers\": {\n    \"valbera\": { \"command\": \"somebody-else\" }\n  }\n}\n";
        var file = Write(".gemini/settings.json", original);
        var installer = Installer();

        var plan = Add(installer, "gemini-cli", AgentIntegrationKind.Mcp).Single();
        // A valbera entry that the CLI did not record is planned as Foreign and will not be
        // written, so uninstall must leave it alone as well.
        Assert.Equal(ChangeAction.Foreign, plan.Action);
        Assert.False(plan.WillWrite);
        Run(installer, installer.PlanUninstall(["gemini-cli"]));

        Assert.Equal(original, File.ReadAllText(file));
    }

    [Fact]
    public void Uninstall_removes_a_skill_and_the_folders_the_install_made()
    {
        // .claude exists beforehand, so after uninstall it stays, but the skills/valbera folders
        // that the install created must be gone, leaving it empty.
        Directory.CreateDirectory(Path.Combine(_home, ".claude"));
        var installer = Installer();

        Run(installer, Add(installer, "claude-code", AgentIntegrationKind.Skill));
        Assert.True(File.Exists(Path.Combine(_home, ".claude", "skills", "valbera", "SKILL.md")));

        Run(installer, installer.PlanUninstall(["claude-code"]));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_home, ".claude")));
    }
}
