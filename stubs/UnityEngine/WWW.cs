// Stand-in for the Unity engine's WWW: not Unity, a plain HTTP GET of the URL.
using System;
using System.Net.Http;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        public string text = "";

        public WWW(string url)
        {
            try
            {
                text = client.GetStringAsync(url).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
        }
    }
}
