// The start: does Unity's part for PaymentsHttpServer and WeatherLndClient, and no more.
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    // As Unity does, an exception that no script catches on another thread is logged, and the program runs on.
    static Program()
    {
        ExceptionHandling.SetUnhandledExceptionHandler(e =>
        {
            UnityEngine.Debug.Log(e.ToString());
            return true;
        });
    }

    public static void Main(string[] args)
    {
        GameObject server = Setup("8078", args.Length > 0 ? args[0] : null);
        bool quit = false;
        System.Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            quit = true;
        };
        Stopwatch frame = Stopwatch.StartNew();
        while (!quit)
        {
            Thread.Sleep(100);
            Time.deltaTime = (float)frame.Elapsed.TotalSeconds;
            frame.Restart();
            server.SendMessage("Update");
        }
        server.SendMessage("OnApplicationQuit");
    }

    // One GameObject with both scripts, their public fields joined, the streamer named as the UI's submit would, then Start.
    public static GameObject Setup(string port, string streamer_name)
    {
        GameObject server = new GameObject("PaymentsHttpServer");
        PaymentsHttpServer script = server.AddComponent<PaymentsHttpServer>();
        WeatherLndClient client = server.AddComponent<WeatherLndClient>();
        script.webserverPort = port;
        script.weatherClient = client;
        script.streamer_name_input = new GameObject("StreamerNameInput").AddComponent<InputField>();
        script.streamer_name_output = new GameObject("StreamerNameOutput").AddComponent<Text>();
        script.website_counter_output = new GameObject("WebsiteCounter").AddComponent<Text>();
        script.website_invoice_output = new GameObject("WebsiteInvoice").AddComponent<Text>();
        client.canvas_text = new GameObject("PriceList").AddComponent<Text>();
        client.payments_server = script;
        if (streamer_name != null)
        {
            script.streamer_name_input.text = streamer_name;
            script.update_streamer_name();
        }
        server.SendMessage("Start");
        return server;
    }
}
