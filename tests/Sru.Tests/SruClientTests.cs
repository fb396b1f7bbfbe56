/*
 * Tests an SRU client against two kinds of local HTTP server. One is a shared SruServer, started
 * once for the whole class on a free loopback port. The others are short-lived HttpListener
 * servers built by Serve, which return canned pages from Page and record each request's URL. Each
 * test sets baseURL, and sometimes Set_Proxy or Version, then calls sruQuery. It then checks the
 * returned flag, RetrievedRecords, RecordSet, title and rawXML, covering paging, titles per
 * schema, proxies, connection errors and reuse of one client.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Sru.Stubs;
using Xunit;

namespace Sru.Tests
{
    public class SruClientTests
    {
        /// <summary>
        /// The twelve titles the shared server's records should yield, in order; the seventh is the
        /// text the client is expected to give a record that has no title.
        /// </summary>
        private static readonly string[] cTitles = { "A history of Rome", "The history of England",
            "History of science", "Natural history", "A history of music", "World history", "Undefined",
            "History of China", "Art history", "A history of Japan", "Oral history", "The history of mathematics" };

        // The stand-in serves its own records.xml, five records a page, for every test here.
        private static readonly string pServer = StartServer();

        /// <summary>
        /// Binding port 0 makes the system pick an unused port; the listener is stopped at once so
        /// the port can be handed to a server.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs once, through the static field initializer, so every test shares this server; the
        /// returned base ends in a slash so callers append the path.
        /// </summary>
        private static string StartServer()
        {
            int port = FreePort();
            SruServer.Start(port, 5);
            return "http://127.0.0.1:" + port + "/";
        }

        // Answers one request with each page in turn and then stops, so that a request after the
        // last page can't connect. Each request's URL is added to requests.
        private static string Serve(List<string> requests, params string[] pages)
        {
            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            // Started before the URL is returned, so the client's first request finds the server
            // already listening.
            listener.Start();
            new Thread(() =>
            {
                foreach (string page in pages)
                {
                    HttpListenerContext context = listener.GetContext();
                    requests.Add(context.Request.RawUrl);
                    byte[] body = Encoding.UTF8.GetBytes(page);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                // After the last page nothing listens, which the connection-error test relies on
                // to fail a later page.
                listener.Stop();
            }) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + port + "/sru";
        }

        // A page of DC records with these titles, without the optional recordPosition elements.
        private static string Page(int total, params string[] titles)
        {
            // The total goes into numberOfRecords, which the client reports through
            // RetrievedRecords; titles are inserted unescaped, so they must hold no XML special
            // characters.
            string page = "<searchRetrieveResponse><numberOfRecords>" + total + "</numberOfRecords><records>";
            foreach (string sTitle in titles)
            {
                page += "<record><recordData><dc><title>" + sTitle + "</title></dc></recordData></record>";
            }
            return page + "</records></searchRetrieveResponse>";
        }

        private static SruClient Client()
        {
            SruClient client = new SruClient();
            client.baseURL = pServer + "sru";
            return client;
        }

        [Fact]
        public void Paging_FollowsPagesUpToTheTotalOrMax()
        {
            SruClient client = Client();
            // Twelve records at five a page take three requests (5, 5, 2), so rawXML holds three
            // response roots.
            Assert.True(client.sruQuery("history", 1, 12, "marcxml"));
            Assert.Equal("12", client.RetrievedRecords);
            Assert.Equal(12, client.RecordSet.Count);
            Assert.Equal(cTitles, client.title.Cast<string>());
            Assert.Equal(3, Regex.Matches(client.rawXML, "<srw:searchRetrieveResponse").Count);

            // A max of 7 stops after the second page's first two records.
            Assert.True(client.sruQuery("history", 1, 7, "marcxml"));
            Assert.Equal(7, client.RecordSet.Count);
            Assert.Equal(cTitles.Take(7), client.title.Cast<string>());

            // A start other than 1 still gets intMax records where the server's pages are smaller.
            Assert.True(client.sruQuery("history", 3, 8, "marcxml"));
            // Starting at 3 for 8 records gives records 3 to 10, the third to tenth titles.
            Assert.Equal(cTitles.Skip(2).Take(8), client.title.Cast<string>());

            // Without recordPosition, the records counted give the next start.
            List<string> requests = new List<string>();
            client.baseURL = Serve(requests, Page(3, "a", "b"), Page(3, "c"));
            Assert.True(client.sruQuery("q", 1, 3, "dc"));
            Assert.Equal(new[] { "a", "b", "c" }, client.title.Cast<string>());
            // The first page gave two records from start 1, so the next start is 3; only one more
            // is needed to reach 3, so maximumRecords is 1.
            Assert.Contains("&startRecord=3&maximumRecords=1", requests[1]);
        }

        [Theory]
        [InlineData("marcxml")]
        [InlineData("dc")]
        [InlineData("mods")]
        public void Titles_OnePerRecordWithUndefinedForNone(string schema)
        {
            SruClient client = Client();
            Assert.True(client.sruQuery("history", 1, 12, schema));
            Assert.Equal(cTitles, client.title.Cast<string>());
        }

        [Fact]
        public void ThreeArgumentQuery_UsesMarc21XmlWithMarcTitles()
        {
            SruClient client = Client();
            // RecordSet[10] is the eleventh record, whose title is "Oral history".
            Assert.True(client.sruQuery("history", 1, 12));
            Assert.Equal(12, client.RecordSet.Count);
            Assert.Contains("Oral history", (string)client.RecordSet[10]);
            Assert.Equal(cTitles, client.title.Cast<string>());
        }

        [Fact]
        public void Proxy_IsUsedOnEveryPageAndIgnoredWhenInvalid()
        {
            SruClient client = new SruClient();
            // A .invalid host never resolves, so success shows every page went through the proxy.
            client.baseURL = "http://sru.invalid/sru";
            client.Set_Proxy = pServer;
            Assert.True(client.sruQuery("history", 1, 12, "dc"));
            Assert.Equal(12, client.RecordSet.Count);

            client = Client();
            // A string that is not a URI leaves the query going straight to baseURL.
            client.Set_Proxy = "not a uri";
            Assert.True(client.sruQuery("history", 1, 12, "dc"));
            Assert.Equal(12, client.RecordSet.Count);
        }

        [Fact]
        public void Version_IsSentOnEveryPage()
        {
            SruClient client = Client();
            client.Version = "1.2";
            Assert.True(client.sruQuery("history", 1, 12, "dc"));
            // One version element per page, and three pages for twelve records.
            Assert.Equal(3, Regex.Matches(client.rawXML, "<srw:version>1.2</srw:version>").Count);
            Assert.DoesNotContain("<srw:version>1.1", client.rawXML);
        }

        [Fact]
        public void ConnectionError_OnAnyPageReturnsFalseWithErrorMessage()
        {
            SruClient client = new SruClient();
            // Nothing listens on a fresh free port, so the first request fails.
            client.baseURL = "http://127.0.0.1:" + FreePort() + "/sru";
            Assert.False(client.sruQuery("history", 1, 12, "dc"));
            Assert.Contains("Unable to connect to " + client.baseURL, client.ErrorMessage);

            // The total of 4 asks for a third page, but the server stops after two, so the query
            // fails even though earlier pages arrived.
            client.baseURL = Serve(new List<string>(), Page(4, "a", "b"), Page(4, "c"));
            Assert.False(client.sruQuery("q", 1, 4, "dc"));
            Assert.Contains("Unable to connect to " + client.baseURL, client.ErrorMessage);
        }

        [Fact]
        public void UnparseableRecord_ReturnsFalse()
        {
            // The query text goes into the URL as given, so this adds a recordPacking parameter,
            // and the records come back in a form the client cannot parse.
            Assert.False(Client().sruQuery("history&recordPacking=string", 1, 12, "marcxml"));
        }

        [Fact]
        public void SecondQuery_HoldsOnlyItsOwnResults()
        {
            SruClient client = Client();
            Assert.True(client.sruQuery("history", 1, 12, "marcxml"));
            // Percent-encoded title="rome", which matches one record; the counts show nothing from
            // the first query remains.
            Assert.True(client.sruQuery("title%3D%22rome%22", 1, 12, "marcxml"));
            Assert.Equal("1", client.RetrievedRecords);
            Assert.Single(client.RecordSet);
            Assert.Equal(new[] { "A history of Rome" }, client.title.Cast<string>());
        }
    }
}
