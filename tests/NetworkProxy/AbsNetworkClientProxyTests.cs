/*
 * xUnit tests that send requests through a small AbsNetworkClientProxy subclass to LocalHttpServer
 * instances, with proxies written to the policy, per-user IE and DaaS registry keys. Each test
 * gets a fresh endpoint answering OK with "direct"; Dispose stops it and deletes all three keys.
 * The "registry" collection keeps these tests from running alongside other tests in that
 * collection. Further tests pin the retry delay schedule, GetEnumerableValue's default and the
 * file LogHelper logs to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using IXVEVO.NetworkProxy;
using IXVEVO.NetworkProxy.Collection.Utils;
using IXVEVO.NetworkProxy.Http;
using IXVEVO.NetworkProxy.Http.Headers;
using log4net;
using Microsoft.Win32;
using Xunit;
using zalleria.Tests.Support;

namespace zalleria.Tests.NetworkProxy
{
    /// <summary>
    /// Requests through an AbsNetworkClientProxy subclass to local servers, with proxies set in the
    /// registry as group policy, the user's IE settings and the DaaS agent keep them.
    /// </summary>
    [Collection("registry")]
    public class AbsNetworkClientProxyTests : IDisposable
    {
        private const string GpoKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string UserIEKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string DaasKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\MellaDor\IXVEVO Touchpoint Manager";

        /// <summary>
        /// Each test gets its own server, because xUnit builds a new instance of the class for each
        /// test.
        /// </summary>
        private readonly LocalHttpServer _endpoint = new LocalHttpServer(HttpStatusCode.OK, "direct");

        public AbsNetworkClientProxyTests()
        {
            TestMachine.Use();
        }

        /// <summary>
        /// Exposes the proxy's protected send and delay methods so the tests can call them.
        /// </summary>
        private class Client : AbsNetworkClientProxy
        {
            public Client(IEnumerable<RequestHeaderType> headers = null) : base(headers)
            {
            }

            public HttpResponseMessage Post(string url, string body) =>
                ExecuteHttpRequest(url, HttpMethod.Post, new StringContent(body));

            public Task<HttpResponseMessage> PostAsync(string url, string body) =>
                ExecuteHttpRequestAsync(url, HttpMethod.Post, new StringContent(body));

            public int Delay(int attempt) => GetExponentialDuration(attempt);
        }

        private static void SetProxy(string key, string proxyServer)
        {
            Registry.SetValue(key, "ProxyEnable", 1, RegistryValueKind.DWord);
            Registry.SetValue(key, "ProxyServer", proxyServer);
        }

        public void Dispose()
        {
            _endpoint.Dispose();
            foreach (var key in new[] { GpoKey, UserIEKey, DaasKey })
            {
                var hive = key.StartsWith("HKEY_CURRENT_USER") ? Registry.CurrentUser : Registry.LocalMachine;
                // Each key string is split into its hive and its subkey path; false makes a
                // missing key no error, since most tests set no key or only one.
                hive.DeleteSubKeyTree(key.Substring(key.IndexOf('\\') + 1), false);
            }
        }

        [Fact]
        public void DirectRequestCarriesBodyAndHeaders()
        {
            var client = new Client(new[] { new RequestHeaderType { Name = HttpRequestHeader.UserAgent, Values = new[] { "zalleria-test" } } });

            var response = client.Post(_endpoint.Url + "discovery", "{\"pin\":1}");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("direct", response.Content.ReadAsStringAsync().Result);
            var request = Assert.Single(_endpoint.Requests);
            Assert.Equal("/discovery", request.Url);
            Assert.Equal("{\"pin\":1}", request.Body);
            Assert.Equal("zalleria-test", request.Headers["User-Agent"]);
            // Only the HTTP header name User-Agent is sent, not the enum's name UserAgent.
            Assert.Null(request.Headers["UserAgent"]);
        }

        [Fact]
        public void DefaultHeaderIsJsonContentTypeAndNullValuesThrow()
        {
            new Client().Post(_endpoint.Url, "{}");

            // The JSON default replaces the body's own text/plain.
            Assert.Equal("application/json", Assert.Single(_endpoint.Requests).Headers["Content-Type"]);
            // A header with no Values fails in the constructor, before any request is made.
            Assert.Throws<ArgumentNullException>(() => new Client(new[] { new RequestHeaderType { Name = HttpRequestHeader.Accept } }));
        }

        [Theory]
        [InlineData(GpoKey)]
        [InlineData(UserIEKey)]
        [InlineData(DaasKey)]
        public void RequestGoesThroughTheProxyFoundInTheRegistry(string key)
        {
            using (var proxy = new LocalHttpServer(HttpStatusCode.OK, "proxied"))
            {
                // The proxy is given in the scheme=host:port form; the proxy then receives the
                // full endpoint URL, as a proxied request does.
                SetProxy(key, $"http=127.0.0.1:{proxy.Port}");

                var response = new Client().Post(_endpoint.Url + "discovery", "{}");

                Assert.Equal("proxied", response.Content.ReadAsStringAsync().Result);
                Assert.Equal(_endpoint.Url + "discovery", Assert.Single(proxy.Requests).Url);
                Assert.Empty(_endpoint.Requests);
                // Going through the proxy leaves the http_proxy environment variable unset.
                Assert.Null(Environment.GetEnvironmentVariable("http_proxy"));
            }
        }

        [Fact]
        public void ProxiesOrderPutsDirectLastAndFallsBackToIt()
        {
            using (var gpoProxy = new LocalHttpServer())
            using (var userProxy = new LocalHttpServer())
            {
                SetProxy(GpoKey, $"127.0.0.1:{gpoProxy.Port}");
                SetProxy(UserIEKey, $"127.0.0.1:{userProxy.Port}");

                // Direct swaps with the last entry, so UserIEEnabled is tried first.
                new Client { ProxiesOrder = new[] { ProxiesType.Direct, ProxiesType.GPOEnabled, ProxiesType.UserIEEnabled } }.Post(_endpoint.Url, "{}");
                // Only the user IE proxy got this post, and the endpoint got nothing, so the
                // client stopped at the first proxy that answered and never tried the policy
                // proxy.
                Assert.Single(userProxy.Requests);
                Assert.Empty(gpoProxy.Requests);

                // The default order is All, which starts with the policy proxy.
                new Client().Post(_endpoint.Url, "{}");
                Assert.Single(gpoProxy.Requests);

                // An empty order leaves only Direct.
                new Client { ProxiesOrder = new ProxiesType[0] }.Post(_endpoint.Url, "{}");
                // The endpoint's only request is this last one, so neither of the two proxied
                // posts fell back to direct.
                Assert.Single(_endpoint.Requests);
                Assert.Single(gpoProxy.Requests);
                Assert.Single(userProxy.Requests);
            }
        }

        [Fact]
        public void NonOkProxyFallsBackToDirectOnTheSameEndpointList()
        {
            using (var proxy = new LocalHttpServer(HttpStatusCode.BadGateway))
            {
                SetProxy(DaasKey, $"127.0.0.1:{proxy.Port}");

                var response = new Client().Post(_endpoint.Url, "{}");

                // The DaaS proxy answers 502, so the same post is sent once more, directly, and
                // that OK response is what the caller gets.
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Single(proxy.Requests);
                Assert.Single(_endpoint.Requests);
            }
        }

        [Fact]
        public void RetryDelaysGrowFromMinimumToMaximum()
        {
            var client = new Client { RequestRetires = 4 };

            // With four retries, attempts 0 to 4 wait 0, 60000, 120000, 180000 and 0 ms: nothing
            // at attempt 0, 60 s more for each attempt after it, and nothing again at attempt 4.
            Assert.Equal(new[] { 0, 60000, 120000, 180000, 0 }, Enumerable.Range(0, 5).Select(client.Delay));
            Assert.Equal(60000, new Client { RequestRetires = 2 }.Delay(1));
            Assert.Equal(0, new Client { RequestRetires = 0 }.Delay(0));
        }

        [Fact]
        public async Task AsyncRetryDelayDoesNotBlockTheCaller()
        {
            // MinExponentialDelay is raised to 2 s so that the wait before the retry is long
            // enough to measure.
            var client = new Client { RequestRetires = 2, MinExponentialDelay = TimeSpan.FromSeconds(2) };
            var watch = Stopwatch.StartNew();

            // A relative endpoint fails before any send, so the first pass ends with no response.
            var response = client.PostAsync("discovery", "{}");

            // The task comes back in under 1 s even though a 2 s delay follows, so the delay is
            // awaited and does not hold up the caller's thread.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1), $"the call took {watch.Elapsed}");
            Assert.Null(await response);
            // By the time the null result arrives, at least the 2 s delay has passed.
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2));
        }

        [Fact]
        public void EnumerableValueGivesTheDefaultForAMissingOrNullElement()
        {
            var data = new object[] { 7, null };

            // Index 0 gives its value, index 1 holds null and index 2 is past the end; both of the
            // last two give the default -1.
            Assert.Equal(7, data.GetEnumerableValue(0, -1));
            Assert.Equal(-1, data.GetEnumerableValue(1, -1));
            Assert.Equal(-1, data.GetEnumerableValue(2, -1));
        }

        [Fact]
        public void EnableLogWritesItsLogFileInTheFolderGiven()
        {
            var folder = Directory.CreateDirectory(Path.Combine(TestMachine.Folder, "logs"));

            LogHelper.EnableLog(folder);
            LogManager.GetLogger("IXVEVO.NetworkProxy.Repository", "test").Info("network proxy log line");
            // Shutting the repository down closes its appenders, so the line is flushed to the
            // file before the file is read.
            LogManager.GetRepository("IXVEVO.NetworkProxy.Repository").Shutdown();

            Assert.Contains("network proxy log line", File.ReadAllText(Path.Combine(folder.FullName, "HPNetworkProxy.log")));
        }
    }
}
