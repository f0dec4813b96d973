/*
 * Builds page messages for the norralio-generation-v1 channel and checks which ones
 * GenerationMessage.TryParse accepts. It also checks that NativeGeneration refuses to save when
 * its root folder does not exist.
 */
extern alias Norralio;
using System.Collections.Generic;
using System.IO;
using Xunit;
using GenerationMessage = Norralio::GenerationMessage;

// Generation from the page: the messages web/index.html posts, and NativeGeneration as DesktopWindow.HandleGeneration calls it.
public class GenerationPageTests
{
    const string RequestId = "7c9e6679-7425-40de-944b-e07fc1f90ae7";

    /// <summary>
    /// jobJson and a single extra property are added only when given, so each refusal case can vary
    /// one field.
    /// </summary>
    static string Message(string session, string type, string jobJson, string extra = null)
    {
        var message = new Dictionary<string, object> { { "channel", "norralio-generation-v1" }, { "type", type }, { "session", session }, { "requestId", RequestId } };
        if (jobJson != null) message.Add("jobJson", jobJson);
        if (extra != null) message.Add(extra, "x");
        return Norralio::NativeBridgePolicy.Json(message);
    }

    [Fact]
    public void PageRequestsAreAcceptedAndMalformedOnesRefused()
    {
        string session = Norralio::NativeBridgePolicy.NewSession(), job = PackageTests.Package("L1234567.PM1");
        GenerationMessage message;
        Assert.True(GenerationMessage.TryParse(Message(session, "generation-status", null), out message) && message.Type == "generation-status");
        Assert.True(GenerationMessage.TryParse(Message(session, "generation-select-folder", null), out message) && message.RequestId == RequestId);
        Assert.True(GenerationMessage.TryParse(Message(session, "generation-save", job), out message) && message.JobJson == job && message.Session == session);
        // Refused in turn are: save without a job, status with a job, an unknown extra property, a
        // malformed session, an unknown type, and a requestId of 1 instead of a GUID.
        foreach (string refused in new[] { Message(session, "generation-save", null), Message(session, "generation-status", job), Message(session, "generation-status", null, "path"),
            Message("not-a-session", "generation-status", null), Message(session, "generation-write", null), Message(session, "generation-status", null).Replace(RequestId, "1") })
            Assert.False(GenerationMessage.TryParse(refused, out message), refused);
    }

    [Fact]
    public void SaveWithNoChosenFolderAnswersNotConfiguredAndWritesNothing()
    {
        // root is never created. The result must be not-configured, and the folder must still be
        // absent afterwards.
        string root = Path.Combine(Programs.Temporary(), "generation");
        var result = new Norralio::NativeGeneration(root).Save(PackageTests.Package("L1234567.PM1"));
        Assert.False(result.Ok);
        Assert.Equal("not-configured", result.Code);
        Assert.False(Directory.Exists(root));
    }
}
