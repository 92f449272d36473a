using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

// Each test starts the program's own setup, streamer Bob, on a free port, and stops it after.
public class PaymentsHttpServerTests : IDisposable
{
    private static readonly HttpClient http = new HttpClient();
    private readonly GameObject server;
    private readonly PaymentsHttpServer script;
    private readonly string url;

    public PaymentsHttpServerTests()
    {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        url = "http://localhost:" + port + "/";
        server = Program.Setup(port.ToString(), "Bob");
        script = server.GetComponent<PaymentsHttpServer>();
    }

    public void Dispose()
    {
        server.SendMessage("OnApplicationQuit");
    }

    private string Post(string body)
    {
        return http.PostAsync(url, new StringContent(body, Encoding.UTF8)).Result.Content.ReadAsStringAsync().Result;
    }

    [Fact]
    public void FreezeForATimeAnswersItsInvoice()
    {
        string invoice = Post("buyer=Alice&target=Bob&time=3&freeze=Pay");
        Assert.Matches("^lnstub45sat:[0-9a-f]{64}:Alice->Bob: freeze 3$", invoice);
    }
}
