/*
 * Runs the bridge self-test suite from the Norralio assembly under xUnit. It also checks that the
 * messages DirectService builds from an order snapshot pass NativeBridgePolicy once wrapped in a
 * session envelope.
 */
extern alias Norralio;
using System.Linq;
using Xunit;
using NativeBridgePolicy = Norralio::NativeBridgePolicy;

public class BridgeTests
{
    [Fact]
    public void BridgeSuitePasses()
    {
        string report;
        // Run returns 0 on success, and its report becomes the assertion message on failure.
        Assert.True(Norralio::NativeBridgeSelfTests.Run(out report) == 0, report);
    }

    [Fact]
    public void SnapshotMessagesPassThePolicyFromTheNativeSide()
    {
        string session = NativeBridgePolicy.NewSession(), nonce = "0f8fad5b-d9cb-469f-a165-70867728950e";
        var messages = Norralio::DirectService.Messages(DirectServiceTests.Snapshot("N-2026-041"), nonce);
        Assert.Equal(new[] { "pretok-inbox", "pretok-order" }, messages.Select(message => (string)message["type"]));
        Norralio::NativeMessage parsed;
        Assert.All(messages, message => Assert.True(NativeBridgePolicy.TryMessage(NativeBridgePolicy.Envelope(session, message), false, out parsed)));
        // The same envelope is expected to be refused when TryMessage's second argument is true.
        Assert.False(NativeBridgePolicy.TryMessage(NativeBridgePolicy.Envelope(session, messages[0]), true, out parsed));
    }
}
