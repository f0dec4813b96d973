/*
 * Builds a CNC job package in JSON around a synthetic program and its SHA-256. It runs the same
 * read-and-refuse checks against both CncPackage.Parse copies through an adapter that returns
 * name, hash and summary as a tuple.
 */
extern alias Generation;
extern alias Norralio;
using System;
using System.Text;
using Xunit;

// CncPackage.Parse in both copies: NORRALIO.exe's (page saves) and NORRALIO-Generation.exe's (opened packages).
public class PackageTests
{
    /// <summary>
    /// The sha256 field is ProgramTransfer.Hash of the encoded program bytes, so it matches the
    /// base64 content unless a test edits it.
    /// </summary>
    internal static string Package(string name, string program = "**03.01**SYNTHETIC TEST PROGRAM")
    {
        byte[] bytes = Encoding.ASCII.GetBytes(program);
        string sha = Norralio::ProgramTransfer.Hash(bytes);
        return "{\"schema\":\"norralio-cnc-job-v1\",\"program\":{\"name\":\"" + name + "\",\"base64\":\"" + Convert.ToBase64String(bytes) + "\",\"sha256\":\"" + sha +
            "\"},\"job\":{\"project\":\"Nadstrešek Kranj\",\"orderId\":\"N-2026-041\",\"version\":\"3\",\"sheet\":\"1\",\"material\":\"S235\",\"thickness\":8},\"createdAt\":\"2026-11-02T10:00:00Z\"}";
    }

    /// <summary>
    /// The valid case expects a 64-character hash that also appears in the summary, next to the
    /// project, order and revision line.
    /// </summary>
    static void ReadsAndRefuses(Func<byte[], Tuple<string, string, string>> parse)
    {
        string valid = Package("L1234567.PM1");
        var package = parse(Encoding.UTF8.GetBytes(valid));
        Assert.Equal("L1234567.PM1", package.Item1);
        Assert.Equal(64, package.Item2.Length);
        Assert.Contains("Projekt: Nadstrešek Kranj | Naročilo: N-2026-041 | Revizija: 3", package.Item3);
        Assert.Contains("SHA-256: " + package.Item2, package.Item3);
        // Each refused input changes one thing: a name containing ../, a different program body,
        // another schema, zero thickness, an all-zero hash, an extra job property, trailing text,
        // or a bare array. Each must throw some IOException.
        foreach (string refused in new[] { Package("../L1234567.PM1"), Package("L1234567.PM1", "NOT A PM"), valid.Replace("job-v1", "job-v2"), valid.Replace("\"thickness\":8", "\"thickness\":0"),
            valid.Replace(package.Item2, new string('0', 64)), valid.Replace("\"job\":{", "\"job\":{\"send\":true,"), valid + "{}", "[]" })
            Assert.ThrowsAny<System.IO.IOException>(() => parse(Encoding.UTF8.GetBytes(refused)));
    }

    [Fact]
    public void NorralioCopyReadsAValidPackageAndRefusesBadOnes()
    {
        ReadsAndRefuses(bytes => { var p = Norralio::CncPackage.Parse(bytes); return Tuple.Create(p.Name, p.Sha256, p.Summary); });
    }

    [Fact]
    public void GenerationCopyReadsAValidPackageAndRefusesBadOnes()
    {
        ReadsAndRefuses(bytes => { var p = Generation::CncPackage.Parse(bytes); return Tuple.Create(p.Name, p.Sha256, p.Summary); });
    }
}
