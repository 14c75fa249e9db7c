/*
 * Checks how AgentConfiguration.Read layers settings from command-line switches, CompleteAgent_
 * environment variables and an ini file named by -cf. It also checks how {Name} placeholders in
 * paths resolve, and which message Validate raises first.
 */
using EnterpriseDT.Net.Ftp;
using Xunit;

public class ConfigurationTests
{
    [Fact]
    public void SwitchWinsOverVariableAndIniFileWinsOverBoth()
    {
        // The ini file is written into a fresh temp folder, so the path given to -cf exists. Its
        // UserName must win over both the -UserName switch and the variable. ServerPort, set only
        // by the variable, still comes through as 2200.
        string root = SshServer.Temp();
        File.WriteAllText(Path.Combine(root, "agent.ini"), "UserName=from-ini\n");
        try
        {
            Environment.SetEnvironmentVariable("CompleteAgent_ServerAddress", "variable.example");
            Environment.SetEnvironmentVariable("CompleteAgent_UserName", "variable-user");
            Environment.SetEnvironmentVariable("CompleteAgent_ServerPort", "2200");
            var config = AgentConfiguration.Read(new[] { "-s", "switch.example", "-UserName", "switch-user", "-cf", Path.Combine(root, "agent.ini") });
            Assert.Equal("switch.example", config.ServerAddress);
            Assert.Equal("from-ini", config.UserName);
            Assert.Equal(2200, config.ServerPort);
        }
        finally
        {
            // Environment variables are process-wide, so they are cleared even when an assert
            // fails; otherwise later tests in the same process would read them.
            Environment.SetEnvironmentVariable("CompleteAgent_ServerAddress", null);
            Environment.SetEnvironmentVariable("CompleteAgent_UserName", null);
            Environment.SetEnvironmentVariable("CompleteAgent_ServerPort", null);
        }
    }

    [Fact]
    public void PlaceholdersResolveThroughOtherPlaceholders()
    {
        // Placeholders resolve in a chain: -ld refers to {RootDirectory} and -np to
        // {LogDirectoryPath}, so notes.log ends up under /srv/agent/logs. The log file and upload
        // folder, not given by any switch, follow from the root.
        var config = AgentConfiguration.Read(new[] { "-rd", "/srv/agent", "-ld", "{RootDirectory}/logs", "-np", "{LogDirectoryPath}/notes.log" });
        Assert.Equal("/srv/agent/logs/diagnostics.log", config.LogFilePath);
        Assert.Equal("/srv/agent/logs/notes.log", config.NotificationFilePath);
        Assert.Equal("/srv/agent/uploads/tobeuploaded/", config.UploadDir);
    }

    [Fact]
    public void ValidateNamesTheFirstProblem()
    {
        var config = AgentConfiguration.Read(new[] { "-rd", SshServer.Temp() });
        Assert.Equal("ServerAddress must be set", Assert.Throws<ConfigurationException>(config.Validate).Message);

        // Server, user and password are filled in here, so the unknown Colour field is the first
        // problem Validate reports.
        config = AgentConfiguration.Read(new[] { "-rd", SshServer.Temp(), "-s", "host", "-u", "me", "-p", "pw", "-nf", "Date Colour Time" });
        var e = Assert.Throws<ConfigurationException>(config.Validate);
        Assert.StartsWith("Unrecognized notification file field, Colour.  Must be one of Date Time ", e.Message);
    }
}
