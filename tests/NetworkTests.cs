/*
 * Runs the direct network self-test suite, then runs the built NORRALIO.exe's check commands
 * through stubs/run.sh. Each command must exit 0 and write the expected PASS line to its report
 * file.
 */
extern alias Norralio;
using System.IO;
using Xunit;

public class NetworkTests
{
    [Fact]
    public void NetworkPolicySuitePasses()
    {
        var result = Norralio::DirectNetworkSelfTests.Run();
        Assert.True(result.Passed, result.Report);
    }

    // Through stubs/run.sh: the stand-in sign-in service and orders API on this machine (needs root).
    [Theory]
    [InlineData("--api-check", "PASS native direct API readiness")]
    [InlineData("--connection-check", "PASS orders API refuses anonymous read")]
    public void CheckCommandsPassAgainstTheStandInServers(string command, string line)
    {
        string report = Path.Combine(Programs.Temporary(), "report.txt");
        // The report path is the last argument, and the assertion below reads the file written
        // there.
        Assert.Equal(0, Programs.Run("bash", Path.Combine(Programs.Root, "stubs", "run.sh"), "mono", Path.Combine(Programs.Build, "NORRALIO.exe"), command, report));
        Assert.Contains(line, File.ReadAllText(report));
    }
}
