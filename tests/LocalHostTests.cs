/*
 * Runs the loopback host self-tests, then serves the built web folder and checks that a page route
 * returns the HTML page.
 */
extern alias Norralio;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

public class LocalHostTests
{
    [Fact]
    public void LocalHostSuitePassesThroughTheRealLoopbackHost()
    {
        string report;
        Assert.True(Norralio::LocalHostSelfTests.Run(out report) == 0, report);
    }

    [Fact]
    public async Task BuiltPageIsServedForTheWindowsAddress()
    {
        using (var host = new Norralio::LoopbackHost(Path.Combine(Programs.Build, "web"), 0))
        using (var client = new HttpClient())
        {
            host.Start();
            // The /narocila route has no file extension but must still come back as text/html
            // containing the page's markers.
            var response = await client.GetAsync("http://127.0.0.1:" + host.Port + "/narocila");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            string page = await response.Content.ReadAsStringAsync();
            Assert.Contains("norralio-pretok-v1", page);
            Assert.Contains("__norralioUpdateState", page);
        }
    }
}
