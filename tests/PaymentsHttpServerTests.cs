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

    private static void AssertInvoice(int satoshis, string memo, string invoice)
    {
        string[] parts = invoice.Split(':', 3);
        Assert.Equal("lnstub" + satoshis + "sat", parts[0]);
        Assert.Equal(memo, parts[2]);
    }

    [Fact]
    public void PageNamesTheStreamerAndTheBuyer()
    {
        Assert.Contains("Play along with Bob", http.GetStringAsync(url).Result);
        string page = Post("buyer=Alice");
        Assert.Contains("Hello Alice.", page);
        Assert.DoesNotContain("type=\"hidden\" name=\"buyer\">", page);
        Assert.Equal(3, page.Split("name = \"target\" value=\"Bob\"").Length - 1);
    }

    [Fact]
    public void UpdatePriceAnswersEachEffectsPrice()
    {
        Assert.Equal("15,900,200,56,77,500,150,15,90,80,60,110,15,370,250,10,200,400,", Post("updatePrice"));
    }

    [Fact]
    public void FreezeForATimeAnswersItsInvoice()
    {
        AssertInvoice(45, "Alice->Bob: freeze 3", Post("buyer=Alice&target=Bob&time=3&freeze=Pay"));
    }

    [Fact]
    public void OneShotEffectAnswersItsInvoice()
    {
        AssertInvoice(900, "Alice->Bob: star ", Post("buyer=Alice&star=Pay"));
    }

    [Fact]
    public void ChatMemoIsDecoded()
    {
        AssertInvoice(10, "Chat: Alice:Hi there, 100%!", Post("buyer=Alice&chat=Hi+there%2C+100%25%21&chat=Pay"));
    }

    [Fact]
    public void MusicMemoCarriesTheSong()
    {
        AssertInvoice(200, "Alice->Bob: song=Never Gonna", Post("buyer=Alice&song=Never+Gonna&Music=Pay"));
    }

    [Fact]
    public void ShopAndStealSumTheGoods()
    {
        string goods = "&sheep=2&rabbit=&apple=3&hplarge=1";
        AssertInvoice(36, "Buy: Alice->Bob: sheep 2,apple 3,hplarge 1,", Post("buyer=Alice" + goods + "&shop=Buy"));
        AssertInvoice(36, "Steal: Alice->Bob: sheep 2,apple 3,hplarge 1,", Post("buyer=Alice" + goods + "&steal=Steal"));
    }

    [Fact]
    public void EmptyTimeAnswersNothingAndServingGoesOn()
    {
        Assert.Equal("", Post("buyer=Alice&target=Bob&time=&freeze=Pay"));
        Assert.StartsWith("15,900,", Post("updatePrice"));
    }
}
