/*
 * Runs the in-process update self-tests and checks the built --update-package-check command. It
 * must exit 0 for the installer a manifest describes and 1 for a file that differs in one bit.
 */
extern alias Norralio;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class UpdateTests
{
    [Fact]
    public async Task UpdateSuitePasses()
    {
        var result = await Norralio::NativeUpdatesSelfTests.Run();
        Assert.True(result.Passed, result.Report);
    }

    [Fact]
    public void PackageCheckAcceptsOnlyTheInstallerItsManifestDescribes()
    {
        string root = Programs.Temporary(), manifest = Path.Combine(root, "latest.json"), installer = Path.Combine(root, "installer.exe"), other = Path.Combine(root, "other.exe");
        byte[] bytes = Encoding.ASCII.GetBytes("MZ synthetic installer");
        File.WriteAllBytes(installer, bytes);
        // Flipping a bit after the first write gives other.exe the same length but a different
        // hash, and the manifest's size comes from the unchanged bytes.Length.
        bytes[3] ^= 1;
        File.WriteAllBytes(other, bytes);
        File.WriteAllText(manifest, Norralio::NativeUpdatesSelfTests.Manifest("1.6.4", Norralio::ProgramTransfer.Hash(File.ReadAllBytes(installer)), bytes.Length));

        Assert.Equal(0, Programs.Mono("NORRALIO.exe", "--update-package-check", manifest, installer));
        Assert.Equal(1, Programs.Mono("NORRALIO.exe", "--update-package-check", manifest, other));
    }
}
