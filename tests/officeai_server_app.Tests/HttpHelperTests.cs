/*
 * Tests HttpHelper.TestGetAsync against a TCP listener on loopback that answers one raw HTTP
 * request at a time. A 200 must give true and a 404 false. A closed port or an address without a
 * scheme must give false without throwing. Port 0 lets the system pick a free port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using officeai_server_app;
using Serilog.Core;
using Xunit;

public class HttpHelperTests
{
    /// <summary>
    /// Serves one request on 127.0.0.1: 200 for "/ok", 404 for any other path.
    /// </summary>
    private static async Task ServeOnceAsync(TcpListener listener)
    {
        using (var client = await listener.AcceptTcpClientAsync())
        {
            var stream = client.GetStream();
            var buffer = new byte[4096];
            // Only the first read is used, which is enough to hold the request line that the reply
            // status is chosen from.
            var request = Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer, 0, buffer.Length));
            var status = request.StartsWith("GET /ok ") ? "200 OK" : "404 Not Found";
            var response = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(response, 0, response.Length);
        }
    }

    [Fact]
    public async Task SuccessStatusIsRunningAndOtherStatusIsNot()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var host = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        var helper = new HttpHelper(Logger.None);
        try
        {
            // The accept is started before the request is sent. Awaiting served afterwards
            // surfaces any server-side exception before the next round begins.
            var served = ServeOnceAsync(listener);
            Assert.True(await helper.TestGetAsync($"{host}/ok"));
            await served;

            served = ServeOnceAsync(listener);
            Assert.False(await helper.TestGetAsync($"{host}/api/version"));
            await served;
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task UnreachableOrInvalidAddressIsNotRunning()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener frees the port, so nothing is expected to answer the next request.
        listener.Stop();
        var helper = new HttpHelper(Logger.None);

        Assert.False(await helper.TestGetAsync($"http://127.0.0.1:{port}"));
        // This is not an absolute http URL, so the request cannot be sent and TestGetAsync must
        // turn that into false.
        Assert.False(await helper.TestGetAsync($"127.0.0.1:{port}"));
    }
}
