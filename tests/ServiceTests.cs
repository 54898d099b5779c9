/*
 * Starts the service class in the test process, calling its protected OnStart and OnStop through
 * reflection, and talks to its web API at Base over HTTP. One test runs a health check and a card
 * swipe against a PIN pad from PinPadRunner. It then checks CORS answers for an allowed origin and
 * an unknown one. The other test checks that OnStart fails when the service's port is already
 * bound. Sharing the Service collection with JobTests keeps xUnit from running the two classes at
 * the same time.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using SOLRILIO.WEBAPI.HostService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service as mono-service runs it: its constructor and OnStart with the settings of
    /// this assembly's App.config, then requests over HTTP.
    /// </summary>
    [Collection("Service")]
    public class ServiceTests
    {
        const string Base = "http://localhost:19077/api/SOLRILIOHost/";

        static void Call(ServiceBase service, string name, params object[] args)
        {
            // OnStart and OnStop are protected members of ServiceBase, so reflection reaches them,
            // and anything they throw arrives wrapped in TargetInvocationException.
            typeof(ServiceBase).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        static string Header(HttpResponseMessage response, string name)
        {
            // Several header values are joined with commas, so "GET,POST" compares as one string;
            // a missing header gives null.
            return response.Headers.Contains(name) ? string.Join(",", response.Headers.GetValues(name)) : null;
        }

        [Fact]
        public void ServiceAnswersJobsWithCors()
        {
            string device = PinPadRunner.Start();
            var service = new SOLRILIOWEBAPIHostService();
            Call(service, "OnStart", new object[] { new string[0] });
            try
            {
                using (var http = new HttpClient())
                {
                    string health = null;
                    // The host may not accept connections right after OnStart, so the health check
                    // is retried up to 50 times at 100 ms. .Result wraps a failed request in
                    // AggregateException.
                    for (int i = 0; i < 50 && health == null; i++)
                    {
                        try { health = http.GetStringAsync(Base + "CheckHealth").Result; }
                        catch (AggregateException) { Thread.Sleep(100); }
                    }
                    Assert.Equal("[\"TelsaLio PPSCRA WEB API\",\"OK\"]", health);

                    // FieldSeparator 124 is the character '|'.
                    var body = new StringContent("{\"DeviceID\":\"" + device + "\",\"WaitTime\":5,\"FieldSeparator\":124}", Encoding.UTF8, "application/json");
                    string swipe = http.PostAsync(Base + "RequestCardSwipe", body).Result.Content.ReadAsStringAsync().Result;
                    Assert.Contains("\"Track2\":\";5413330000000011=28121010000000000000?\"", swipe);

                    // A browser-style preflight for a POST from the allowed origin.
                    var preflight = new HttpRequestMessage(HttpMethod.Options, Base + "RequestCardSwipe");
                    preflight.Headers.Add("Origin", "http://localhost:8080");
                    preflight.Headers.Add("Access-Control-Request-Method", "POST");
                    preflight.Headers.Add("Access-Control-Request-Headers", "content-type");
                    var answer = http.SendAsync(preflight).Result;
                    Assert.True(answer.IsSuccessStatusCode);
                    Assert.Equal("http://localhost:8080", Header(answer, "Access-Control-Allow-Origin"));
                    Assert.Equal("GET,POST", Header(answer, "Access-Control-Allow-Methods"));
                    Assert.Equal("Content-Type", Header(answer, "Access-Control-Allow-Headers"));

                    var allowed = new HttpRequestMessage(HttpMethod.Get, Base + "CheckHealth/1");
                    allowed.Headers.Add("Origin", "http://localhost:8080");
                    Assert.Equal("http://localhost:8080", Header(http.SendAsync(allowed).Result, "Access-Control-Allow-Origin"));

                    var other = new HttpRequestMessage(HttpMethod.Get, Base + "CheckHealth/1");
                    other.Headers.Add("Origin", "http://elsewhere.example");
                    var refused = http.SendAsync(other).Result;
                    Assert.True(refused.IsSuccessStatusCode);
                    // An origin that is not allowed still gets its answer, but without the header,
                    // so a browser would keep the response from the page.
                    Assert.Null(Header(refused, "Access-Control-Allow-Origin"));
                }
            }
            finally
            {
                Call(service, "OnStop");
            }
        }

        [Fact]
        public void ServiceFailsToStartWhenItsAddressIsTaken()
        {
            // Binding 19077 here first makes the service's own bind in OnStart fail.
            var taken = new TcpListener(IPAddress.Loopback, 19077);
            taken.Start();
            var service = new SOLRILIOWEBAPIHostService();
            try
            {
                Assert.Throws<TargetInvocationException>(() => Call(service, "OnStart", new object[] { new string[0] }));
            }
            finally
            {
                taken.Stop();
                // OnStop still runs, so a partly started service releases what it opened.
                Call(service, "OnStop");
            }
        }
    }
}
