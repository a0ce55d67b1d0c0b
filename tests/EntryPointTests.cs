/*
 * Drives the library's HTTP entry points against local servers the way a host would, through
 * Host.Call, and checks the JSON record each call returns. RequestTests share one EchoServer,
 * whose reply repeats the method, Authorization header, Content-Type and request body, so one
 * string comparison checks all four. CertificateTests share the two TLS servers and check status,
 * code and whether a download left a file. xUnit builds each fixture once per test class and
 * disposes it after that class's last test.
 */
namespace Tests
{
    using System.Diagnostics;
    using System.IO;
    using HttpsRequestWithCertCheck;
    using Xunit;
    using Library = HttpsRequestWithCertCheck.HttpsRequestWithCertCheck;

    public class RequestTests : IClassFixture<EchoServer>
    {
        private const int Timeout = 5000;

        private readonly string mUrl;

        public RequestTests(EchoServer aServer)
        {
            mUrl = aServer.Url;
        }

        /// <summary>
        /// Whole JSON strings are compared, so the library's record must serialise with the same
        /// field order and escaping that JsonConvert gives here; a successful echo is status 0 with
        /// code 200.
        /// </summary>
        private static void AssertEcho(string aExpected, string aJson)
        {
            Assert.Equal(Host.Expected(0, 200, aExpected), aJson);
        }

        [Fact]
        public void EachMethodArrivesWithItsBodyAndContentType()
        {
            // GET and DELETE send no body, yet the content-type argument still appears in the
            // echo's third field; the empty second and fourth fields are the missing Authorization
            // header and body.
            AssertEcho("GET||text/plain|", Host.Call(p => Library.HttpGetNoAuth(p[0], p[1], Timeout), mUrl, "text/plain"));
            AssertEcho("POST||application/json|{\"a\":1}", Host.Call(p => Library.HttpPostNoAuth(p[0], p[1], p[2], Timeout), mUrl, "{\"a\":1}", "application/json"));
            AssertEcho("PUT||text/plain|new", Host.Call(p => Library.HttpPutNoAuth(p[0], p[1], p[2], Timeout), mUrl, "new", "text/plain"));
            AssertEcho("DELETE||text/plain|", Host.Call(p => Library.HttpDeleteNoAuth(p[0], p[1], Timeout), mUrl, "text/plain"));
        }

        [Fact]
        public void BasicAuthSendsTheEncodedCredentials()
        {
            // YTpi is the Base64 form of user "a" and password "b" joined as "a:b". Calls that
            // carry a body take it before the credentials.
            AssertEcho("GET|Basic YTpi|text/plain|", Host.Call(p => Library.HttpGetBasicAuth(p[0], p[1], p[2], p[3], Timeout), mUrl, "a", "b", "text/plain"));
            AssertEcho("POST|Basic YTpi|text/plain|x", Host.Call(p => Library.HttpPostBasicAuth(p[0], p[1], p[2], p[3], p[4], Timeout), mUrl, "x", "a", "b", "text/plain"));
            AssertEcho("PUT|Basic YTpi|text/plain|x", Host.Call(p => Library.HttpPutBasicAuth(p[0], p[1], p[2], p[3], p[4], Timeout), mUrl, "x", "a", "b", "text/plain"));
            AssertEcho("DELETE|Basic YTpi|text/plain|", Host.Call(p => Library.HttpDeleteBasicAuth(p[0], p[1], p[2], p[3], Timeout), mUrl, "a", "b", "text/plain"));
        }

        [Fact]
        public void BearerAuthSendsTheToken()
        {
            // The token arrives after the word Bearer unchanged, with no encoding, unlike the
            // basic credentials.
            AssertEcho("GET|Bearer t0k|text/plain|", Host.Call(p => Library.HttpGetBearerAuth(p[0], p[1], p[2], Timeout), mUrl, "t0k", "text/plain"));
            AssertEcho("POST|Bearer t0k|text/plain|x", Host.Call(p => Library.HttpPostBearerAuth(p[0], p[1], p[2], p[3], Timeout), mUrl, "x", "t0k", "text/plain"));
            AssertEcho("PUT|Bearer t0k|text/plain|x", Host.Call(p => Library.HttpPutBearerAuth(p[0], p[1], p[2], p[3], Timeout), mUrl, "x", "t0k", "text/plain"));
            AssertEcho("DELETE|Bearer t0k|text/plain|", Host.Call(p => Library.HttpDeleteBearerAuth(p[0], p[1], p[2], Timeout), mUrl, "t0k", "text/plain"));
        }

        [Fact]
        public void DownloadWritesTheFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            // A successful download is expected with code 0 and an empty body, not 200. The echo
            // lands in the file instead, with empty Authorization, Content-Type and body fields.
            Assert.Equal("{\"ResponseStatus\":0,\"ResponseCode\":0,\"ResponseBody\":\"\"}", Host.Call(p => Library.HttpDownloadFile(p[0], p[1], Timeout), mUrl + "file", path));
            Assert.Equal("GET|||", File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public void ErrorReplyKeepsItsCodeAndBody()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string[] records =
            {
                Host.Call(p => Library.HttpGetNoAuth(p[0], p[1], Timeout), mUrl + "missing", "text/plain"),
                Host.Call(p => Library.HttpDownloadFile(p[0], p[1], Timeout), mUrl + "missing", path),
            };

            // Both calls keep the server's 404 and its body under status 7.
            Assert.All(records, aJson => Assert.Equal(Host.Expected(7, 404, "no such item"), aJson));
            // An error reply must not leave a downloaded file behind.
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void FailuresBeforeAnyReplyStillReturnARecord()
        {
            // FreePort releases the port before returning, so nothing listens there and the POST
            // is refused before any reply, which leaves the code at 0.
            string closedPort = "http://127.0.0.1:" + Host.FreePort() + "/";
            // An unknown scheme and an empty download URL both fail before any connection and are
            // expected with status 16 and a non-empty body.
            HttpResultRecord badUrl = Host.Record(Host.Call(p => Library.HttpGetNoAuth(p[0], p[1], Timeout), "ftp2://host/x", "text/plain"));
            HttpResultRecord badDownload = Host.Record(Host.Call(p => Library.HttpDownloadFile(p[0], p[1], Timeout), "", "unused"));
            HttpResultRecord refused = Host.Record(Host.Call(p => Library.HttpPostNoAuth(p[0], p[1], p[2], Timeout), closedPort, "x", "text/plain"));

            Assert.Equal(16, badUrl.ResponseStatus);
            Assert.NotEmpty(badUrl.ResponseBody);
            Assert.Equal(16, badDownload.ResponseStatus);
            Assert.NotEmpty(badDownload.ResponseBody);
            Assert.Equal(2, refused.ResponseStatus);
            Assert.Equal(0, refused.ResponseCode);
        }

        [Fact]
        public void DownloadGivesUpAtItsTimeout()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Stopwatch watch = Stopwatch.StartNew();

            // The server holds /slow for 4000 ms, so a 1000 ms timeout must end the call with
            // status 14 first. The 3000 ms bound leaves slack for a slow start, yet it fails if
            // the download waited for the reply.
            HttpResultRecord record = Host.Record(Host.Call(p => Library.HttpDownloadFile(p[0], p[1], 1000), mUrl + "slow", path));

            Assert.Equal(14, record.ResponseStatus);
            Assert.True(watch.ElapsedMilliseconds < 3000, "took " + watch.ElapsedMilliseconds + " ms");
            Assert.False(File.Exists(path));
        }
    }

    public class CertificateTests : IClassFixture<TlsServers>
    {
        private const int Timeout = 10000;

        private readonly TlsServers mServers;

        public CertificateTests(TlsServers aServers)
        {
            mServers = aServers;
        }

        /// <summary>
        /// Each certificate case goes through both the plain request and the download, so the two
        /// must pass or fail the check alike.
        /// </summary>
        private HttpResultRecord[] RequestAndDownload(string aUrl, string aPath)
        {
            return new[]
            {
                Host.Record(Host.Call(p => Library.HttpGetNoAuth(p[0], p[1], Timeout), aUrl, "text/plain")),
                Host.Record(Host.Call(p => Library.HttpDownloadFile(p[0], p[1], Timeout), aUrl, aPath)),
            };
        }

        [Fact]
        public void TrustedCertificateIsAccepted()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            HttpResultRecord[] records = RequestAndDownload(mServers.TrustedUrl, path);

            // openssl s_server with -www answers the GET with 200, and the successful download
            // writes its file.
            Assert.Equal(new[] { 0, 0 }, new[] { records[0].ResponseStatus, records[1].ResponseStatus });
            Assert.Equal(200, records[0].ResponseCode);
            Assert.True(File.Exists(path));
            File.Delete(path);
        }

        [Fact]
        public void SelfSignedCertificateIsRejected()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            HttpResultRecord[] records = RequestAndDownload(mServers.SelfSignedUrl, path);

            // The self-signed certificate fails the check on both paths with status 9 before any
            // HTTP reply, so the code stays 0 and no file is written.
            Assert.Equal(new[] { 9, 9 }, new[] { records[0].ResponseStatus, records[1].ResponseStatus });
            Assert.Equal(0, records[0].ResponseCode);
            Assert.False(File.Exists(path));
        }
    }
}
