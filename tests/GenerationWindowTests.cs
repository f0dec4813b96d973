extern alias Generation;
using System;
using System.IO;
using System.Text;
using Xunit;
using ProgramTransfer = Generation::ProgramTransfer;

// The Generation window's transfer as GenerationWindow.SendFiles runs it; targets are UNC-form (MONO_IOMAP=all).
public class GenerationWindowTests
{
    /// <summary>
    /// For example, /tmp/a/cnc becomes \\tmp\a\cnc, and MONO_IOMAP maps it back to the local
    /// folder.
    /// </summary>
    static string Unc(string local) { return @"\\" + local.TrimStart('/').Replace('/', '\\'); }

    [Fact]
    public void ChosenPmArrivesExactlyOnceAndIsNeverOverwritten()
    {
        string root = Programs.Temporary(), source = Path.Combine(root, "L0000001.PM1"), target = Path.Combine(root, "cnc");
        byte[] program = Encoding.ASCII.GetBytes("**03.01**SYNTHETIC TEST PROGRAM\r\n");
        File.WriteAllBytes(source, program);
        Directory.CreateDirectory(target);
        var selected = ProgramTransfer.Select(source);

        var sent = ProgramTransfer.Send(selected, Unc(target));
        Assert.True(sent.Verified && sent.FinalCreated, sent.Message);
        Assert.Equal(program, File.ReadAllBytes(Path.Combine(target, "L0000001.PM1")));

        // Sending identical bytes again reports them already present and creates nothing.
        var again = ProgramTransfer.Send(selected, Unc(target));
        Assert.True(again.Verified && again.AlreadyPresent && !again.FinalCreated, again.Message);

        byte[] other = Encoding.ASCII.GetBytes("**03.01**ANOTHER PROGRAM");
        // Different content under the same name counts as a conflict. It stays untouched and no
        // extra file is left beside it.
        File.WriteAllBytes(Path.Combine(target, "L0000001.PM1"), other);
        var conflict = ProgramTransfer.Send(selected, Unc(target));
        Assert.False(conflict.Verified || conflict.FinalCreated);
        Assert.Equal(other, File.ReadAllBytes(Path.Combine(target, "L0000001.PM1")));
        Assert.Single(Directory.GetFiles(target));
    }

    [Fact]
    public void TransferRefusesTargetsThatAreNotDriveOrUncPathsAndUnrecognisedPrograms()
    {
        string root = Programs.Temporary(), source = Path.Combine(root, "L0000001.PM1");
        File.WriteAllBytes(source, Encoding.ASCII.GetBytes("**03.01**SYNTHETIC"));
        var selected = ProgramTransfer.Select(source);
        // Refused targets: a local root, a server without a share, a drive with no separator, and
        // a \\?\ prefixed path.
        foreach (string target in new[] { root, @"\\server", "Y:relative", @"\\?\C:\cnc" })
            Assert.False(ProgramTransfer.Send(selected, target).Verified, target);
        // The first file has a .PM1 name but no header. The second has valid content but a .dxf
        // name. Both must be refused.
        File.WriteAllText(Path.Combine(root, "L0000002.PM1"), "no CutExpert header");
        File.Copy(source, Path.Combine(root, "program.dxf"));
        Assert.Throws<IOException>(() => ProgramTransfer.Select(Path.Combine(root, "L0000002.PM1")));
        Assert.Throws<IOException>(() => ProgramTransfer.Select(Path.Combine(root, "program.dxf")));
    }

    [Fact]
    public void GenerationRefusesArgumentsOtherThanAPackageOrItsLink()
    {
        // Exit code 2 means the arguments were refused.
        foreach (var arguments in new[] { new[] { "--open-job", "job.txt" }, new[] { "norralio-cnc://generation?path=x" }, new[] { "--send", "x" } })
            Assert.Equal(2, Programs.Mono("NORRALIO-Generation.exe", arguments));
    }
}
