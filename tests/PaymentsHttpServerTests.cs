/*
 * Runs PaymentsHttpServer over real HTTP on localhost. The constructor picks a free port and runs
 * Program.Setup with streamer Bob, and each test posts form bodies and checks the answer text.
 * Invoices carry a random hash, so AssertInvoice checks only the amount prefix and the memo. Some
 * tests change fields or UI objects, then call Update or the script's setters to see the effect.
 * Dispose sends OnApplicationQuit so each test's server stops.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Each test starts the program's own setup, streamer Bob, on a free port, and stops it after.
public class PaymentsHttpServerTests : IDisposable
{
    private static readonly HttpClient http = new HttpClient();
    private readonly GameObject server;
    private readonly PaymentsHttpServer script;
    private readonly WeatherLndClient client;
    private readonly string url;

    public PaymentsHttpServerTests()
    {
        // Port 0 asks the OS for an unused port, which is read and released before Setup binds it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        url = "http://localhost:" + port + "/";
        server = Program.Setup(port.ToString(), "Bob");
        script = server.GetComponent<PaymentsHttpServer>();
        client = server.GetComponent<WeatherLndClient>();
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
        // A limit of 3 keeps colons inside the memo in the last part, so "lnstub10sat:hash:Chat:
        // Alice:Hi" gives parts[2] "Chat: Alice:Hi".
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
        // The number of split pieces minus one is the number of matches, so the page must name Bob
        // as target exactly three times.
        Assert.Equal(3, page.Split("name = \"target\" value=\"Bob\"").Length - 1);
        Assert.Contains("Hello Sunday.", Post("buyer=Sunday"));
    }

    [Fact]
    public void UpdatePriceAnswersEachEffectsPrice()
    {
        // The answer is eighteen prices, each followed by a comma, in a fixed order; index 0 is
        // freeze at 15, index 1 is star at 900, and index 12 is the one the invisible test
        // changes.
        Assert.Equal("15,900,200,56,77,500,150,15,90,80,60,110,15,370,250,10,200,400,", Post("updatePrice"));
    }

    [Fact]
    public void FreezeForATimeAnswersItsInvoice()
    {
        // The amount is 3 time units at freeze's listed price of 15, giving 45.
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
        // Form encoding turns + into a space and %2C, %25, %21 into comma, percent and exclamation
        // mark. The second call shows that chat text containing a word like Pay is kept whole.
        AssertInvoice(10, "Chat: Alice:Hi there, 100%!", Post("buyer=Alice&chat=Hi+there%2C+100%25%21&chat=Pay"));
        AssertInvoice(10, "Chat: Alice:Pay the star", Post("buyer=Alice&chat=Pay+the+star&chat=Pay"));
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
        // The empty rabbit field is left out of the memo, and buy and steal total the same 36
        // satoshis.
        AssertInvoice(36, "Buy: Alice->Bob: sheep 2,apple 3,hplarge 1,", Post("buyer=Alice" + goods + "&shop=Buy"));
        AssertInvoice(36, "Steal: Alice->Bob: sheep 2,apple 3,hplarge 1,", Post("buyer=Alice" + goods + "&steal=Steal"));
        // The buyer name sheepdog is not read as a sheep count; only sheep=2 is priced, giving 10.
        AssertInvoice(10, "Buy: sheepdog->Bob: sheep 2,", Post("buyer=sheepdog&sheep=2&shop=Buy"));
    }

    [Fact]
    public void EmptyTimeAnswersNothingAndServingGoesOn()
    {
        // An empty time gets an empty answer, and the next request shows the server still
        // answering.
        Assert.Equal("", Post("buyer=Alice&target=Bob&time=&freeze=Pay"));
        Assert.StartsWith("15,900,", Post("updatePrice"));
    }

    [Fact]
    public void StreamerNameReachesPageAndMemos()
    {
        script.streamer_name_input.text = "Carol";
        script.update_streamer_name();
        Assert.Equal("Your name is set to: Carol", script.streamer_name_output.text);
        Assert.Contains("Play along with Carol", http.GetStringAsync(url).Result);
        AssertInvoice(900, "Alice->Carol: star ", Post("buyer=Alice&star=Pay"));
    }

    [Fact]
    public void SwitchedOffEffectIsPricedZero()
    {
        // The toggle is created under the name StarToggle before setStar runs; with it off, star's
        // price in the list becomes 0.
        new GameObject("StarToggle").AddComponent<Toggle>().isOn = false;
        script.setStar();
        Assert.StartsWith("15,0,200,", Post("updatePrice"));
    }

    [Fact]
    public void InvisiblePriceReachesListCanvasAndInvoice()
    {
        new GameObject("InvisibleInput").AddComponent<InputField>().text = "20";
        script.update_invisiblePrice();
        string prices = Post("updatePrice");
        // Index 12 now reads 20, and 2 time units at 20 give the invoice's 40.
        Assert.Equal("20", prices.Split(',')[12]);
        Assert.Equal(prices, client.canvas_text.text);
        AssertInvoice(40, "Alice->Bob: invisible 2", Post("buyer=Alice&target=Bob&time=2&invisible=Pay"));
    }

    [Fact]
    public void UpdateShowsCountersAfterABuy()
    {
        Post("buyer=Alice&star=Pay");
        // The counters appear only after an Update frame, not when the buy is answered.
        server.SendMessage("Update");
        Assert.Equal("Website Counter- 1", script.website_counter_output.text);
        Assert.Equal("Invoice- Alice star", script.website_invoice_output.text);
    }

    [Fact]
    public async Task BuysAtTheSameTimeKeepTheirBuyersAndAllCount()
    {
        // As many answers at once as a machine with more cores would run.
        ThreadPool.SetMinThreads(16, 16);
        // The 200 buys run at once; each must get an invoice naming its own buyer, and one Update
        // must count all 200.
        Task<HttpResponseMessage>[] buys = new Task<HttpResponseMessage>[200];
        for (int i = 0; i < buys.Length; i++)
        {
            buys[i] = http.PostAsync(url, new StringContent("buyer=Buyer" + i + "&star=Pay"));
        }
        for (int i = 0; i < buys.Length; i++)
        {
            AssertInvoice(900, "Buyer" + i + "->Bob: star ", await (await buys[i]).Content.ReadAsStringAsync());
        }
        server.SendMessage("Update");
        Assert.Equal("Website Counter- 200", script.website_counter_output.text);
    }

    [Fact]
    public void UpdateRefreshesPriceListEveryFiveSeconds()
    {
        client.price_star_multiply = 2;
        // A 5-second frame lets one Update reach the refresh, and the doubled multiplier turns
        // star's 900 into 1800.
        Time.deltaTime = 5;
        server.SendMessage("Update");
        Assert.Equal("1800", client.canvas_text.text.Split(',')[1]);
    }

    [Fact]
    public void ResShowsAKleinInvoiceOf19()
    {
        // The backreference \1 requires the same 19-satoshi request with memo klein to appear
        // inside the qrcode call.
        Assert.Matches("<br>(lnstub19sat:[0-9a-f]{64}:klein)</div >.*qrcode\\('\\1'\\)", script.res(null));
    }
}
