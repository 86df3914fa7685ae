using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ObviFen;
using ObviFen.Resources;
using Xunit;

namespace BrimeRel.Tests
{
    [Collection("Server")]
    public class ObviFenConnectionTests
    {
        [Fact]
        public async Task CallWithoutServerReportsConnectionError()
        {
            // GetInstance() first GETs the base URL (CheckRedirect), so the instance is made while something listens;
            // the server is gone when the call is made, as when the network drops after the app has started.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 lets the system pick a free port, which is freed at once for
            // HttpListener.
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Exactly one request is answered, the CheckRedirect GET, and none after it.
            var answer = Task.Run(async () => { var ctx = await listener.GetContextAsync(); ctx.Response.StatusCode = 200; ctx.Response.Close(); });
            BeldarioServerCom.UrlBase = $"http://127.0.0.1:{port}";
            BeldarioServerCom com = BeldarioServerCom.GetInstance(true);
            await answer;
            // The listener is closed once the instance is made, so Login finds nothing listening.
            listener.Close();

            CustomerJsonResult result = await com.Login("someone@example.org", "secret");

            Assert.False(result.Ok);
            Assert.True(result.ConnectionError);
            // Emptiness is checked separately so two empty texts can't pass the Equal below.
            Assert.False(string.IsNullOrEmpty(result.Msg));
            Assert.Equal(Texts.NotConnected, result.Msg);
        }
    }
}
