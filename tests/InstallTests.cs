/*
 * Checks the commit step of NORRALIO-Install.exe on temporary folders. Payload writes three
 * labelled files and an install-payload.json listing their lowercase SHA-256 hashes. Commit then
 * either swaps the stage in and keeps the old folder as NORRALIO.previous-*, or refuses a stage
 * whose file no longer matches its hash.
 */
extern alias Install;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class InstallTests
{
    /// <summary>
    /// label is written into every file, for example old:NORRALIO.exe, so the tests can tell which
    /// folder a file came from.
    /// </summary>
    static void Payload(string root, string label)
    {
        Directory.CreateDirectory(Path.Combine(root, "web"));
        var files = new List<Dictionary<string, object>>();
        foreach (string name in new[] { "NORRALIO.exe", "NORRALIO.exe.config", "web/index.html" })
        {
            byte[] bytes = Encoding.UTF8.GetBytes(label + ":" + name);
            File.WriteAllBytes(Path.Combine(root, name), bytes);
            // The x2 format gives a 64-character lowercase hex hash of exactly the bytes written.
            using (var sha = SHA256.Create()) files.Add(new Dictionary<string, object> { { "path", name }, { "sha256", string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2"))) } });
        }
        File.WriteAllText(Path.Combine(root, "install-payload.json"), new JavaScriptSerializer().Serialize(new { schemaVersion = 1, files }));
    }

    [Fact]
    public void CommitSwapsInTheVerifiedStageAndKeepsThePreviousFolder()
    {
        string root = Programs.Temporary(), target = Path.Combine(root, "NORRALIO"), stage = target + ".stage-1";
        Payload(target, "old");
        Payload(stage, "new");
        // This file is not listed in the payload; it checks that commit carries it over into the
        // new target.
        File.WriteAllText(Path.Combine(target, "user-note.txt"), "keep");

        Assert.Equal(0, Programs.Mono("NORRALIO-Install.exe", "--commit", stage, target));

        string previous = Directory.GetDirectories(root, "NORRALIO.previous-*").Single();
        Assert.Equal("new:NORRALIO.exe", File.ReadAllText(Path.Combine(target, "NORRALIO.exe")));
        Assert.Equal("old:NORRALIO.exe", File.ReadAllText(Path.Combine(previous, "NORRALIO.exe")));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(target, "user-note.txt")));
        Assert.False(Directory.Exists(stage));
        // Run again with the stage gone and no target argument, commit exits with 2.
        Assert.Equal(2, Programs.Mono("NORRALIO-Install.exe", "--commit", stage));
    }

    [Fact]
    public void CommitRefusesAStageWhoseFileNoLongerMatchesItsHash()
    {
        string root = Programs.Temporary(), target = Path.Combine(root, "NORRALIO"), stage = target + ".stage-1";
        Payload(target, "old");
        Payload(stage, "new");
        // Changing a listed file after its hash was recorded must make Commit throw, leaving
        // target and stage as they were.
        File.WriteAllText(Path.Combine(stage, "web", "index.html"), "changed");

        Assert.Throws<InvalidDataException>(() => Install::InstallTransaction.Commit(stage, target));

        Assert.Equal("old:NORRALIO.exe", File.ReadAllText(Path.Combine(target, "NORRALIO.exe")));
        Assert.True(Directory.Exists(stage));
        Assert.Empty(Directory.GetDirectories(root, "NORRALIO.previous-*"));
    }
}
