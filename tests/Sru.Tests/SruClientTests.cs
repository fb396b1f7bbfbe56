using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Sru.Stubs;
using Xunit;

namespace Sru.Tests
{
    public class SruClientTests
    {
        private static readonly string[] cTitles = { "A history of Rome", "The history of England",
            "History of science", "Natural history", "A history of music", "World history", "Undefined",
            "History of China", "Art history", "A history of Japan", "Oral history", "The history of mathematics" };

        // The stand-in serves its own records.xml, five records a page, for every test here.
        private static readonly string pServer = StartServer();

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string StartServer()
        {
            int port = FreePort();
            SruServer.Start(port, 5);
            return "http://127.0.0.1:" + port + "/";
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
            Assert.True(client.sruQuery("history", 1, 12, "marcxml"));
            Assert.Equal("12", client.RetrievedRecords);
            Assert.Equal(12, client.RecordSet.Count);
            Assert.Equal(cTitles, client.title.Cast<string>());
            Assert.Equal(3, Regex.Matches(client.rawXML, "<srw:searchRetrieveResponse").Count);

            Assert.True(client.sruQuery("history", 1, 7, "marcxml"));
            Assert.Equal(7, client.RecordSet.Count);
            Assert.Equal(cTitles.Take(7), client.title.Cast<string>());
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
        public void ThreeArgumentQuery_UsesMarc21XmlAndGivesNoTitles()
        {
            SruClient client = Client();
            Assert.True(client.sruQuery("history", 1, 12));
            Assert.Equal(12, client.RecordSet.Count);
            Assert.Contains("Oral history", (string)client.RecordSet[10]);
            Assert.Empty(client.title);
        }

        [Fact]
        public void Proxy_IsUsedOnEveryPageAndIgnoredWhenInvalid()
        {
            SruClient client = new SruClient();
            client.baseURL = "http://sru.invalid/sru";
            client.Set_Proxy = pServer;
            Assert.True(client.sruQuery("history", 1, 12, "dc"));
            Assert.Equal(12, client.RecordSet.Count);

            client = Client();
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
            Assert.Equal(3, Regex.Matches(client.rawXML, "<srw:version>1.2</srw:version>").Count);
            Assert.DoesNotContain("<srw:version>1.1", client.rawXML);
        }

        [Fact]
        public void ClosedPort_ReturnsFalseWithErrorMessage()
        {
            SruClient client = new SruClient();
            client.baseURL = "http://127.0.0.1:" + FreePort() + "/sru";
            Assert.False(client.sruQuery("history", 1, 12, "dc"));
            Assert.Contains("Unable to connect to " + client.baseURL, client.ErrorMessage);
        }

        [Fact]
        public void UnparseableRecord_ReturnsFalse()
        {
            Assert.False(Client().sruQuery("history&recordPacking=string", 1, 12, "marcxml"));
        }

        [Fact]
        public void SecondQuery_HoldsOnlyItsOwnResults()
        {
            SruClient client = Client();
            Assert.True(client.sruQuery("history", 1, 12, "marcxml"));
            Assert.True(client.sruQuery("title%3D%22rome%22", 1, 12, "marcxml"));
            Assert.Equal("1", client.RetrievedRecords);
            Assert.Single(client.RecordSet);
            Assert.Equal(new[] { "A history of Rome" }, client.title.Cast<string>());
        }
    }
}
