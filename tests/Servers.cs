namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using HttpsRequestWithCertCheck;
    using Newtonsoft.Json;

    /// <summary>
    /// Calls an entry point as a host does: each string goes in as a pointer to unmanaged memory,
    /// and the record comes back as a pointer that is read and then freed.
    /// </summary>
    internal static class Host
    {
        public static string Call(Func<IntPtr[], IntPtr> aEntryPoint, params string[] aStrings)
        {
            IntPtr[] pointers = aStrings.Select(Marshal.StringToHGlobalAuto).ToArray();
            try
            {
                IntPtr record = aEntryPoint(pointers);
                string json = Marshal.PtrToStringUni(record);
                Marshal.FreeHGlobal(record);
                return json;
            }
            finally
            {
                foreach (IntPtr pointer in pointers)
                    Marshal.FreeHGlobal(pointer);
            }
        }

        public static string Expected(int aStatus, int aCode, string aBody)
        {
            return JsonConvert.SerializeObject(new HttpResultRecord() { ResponseStatus = aStatus, ResponseCode = aCode, ResponseBody = aBody });
        }

        public static HttpResultRecord Record(string aJson)
        {
            return JsonConvert.DeserializeObject<HttpResultRecord>(aJson);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// An HttpListener on 127.0.0.1 that answers "method|Authorization|Content-Type|body", 404 with
    /// a body on /missing, and only after four seconds on /slow.
    /// </summary>
    public sealed class EchoServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();

        public string Url { get; }

        public EchoServer()
        {
            Url = "http://127.0.0.1:" + Host.FreePort() + "/";
            mListener.Prefixes.Add(Url);
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (mListener.IsListening)
            {
                try
                {
                    HttpListenerContext context = mListener.GetContext();
                    // A thread of its own, so that a slow reply holds no pool thread that the
                    // client's timeout needs.
                    new Thread(() => Answer(context)) { IsBackground = true }.Start();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }
        }

        private static void Answer(HttpListenerContext aContext)
        {
            HttpListenerRequest request = aContext.Request;
            string path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream).ReadToEnd();
            string reply = path == "/missing" ? "no such item" : string.Join("|", request.HttpMethod, request.Headers["Authorization"], request.ContentType, body);

            if (path == "/slow")
                Thread.Sleep(4000);

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                aContext.Response.StatusCode = path == "/missing" ? 404 : 200;
                aContext.Response.OutputStream.Write(bytes, 0, bytes.Length);
                aContext.Response.Close();
            }
            catch (Exception)
            {
                // The client has given up waiting, as the timeout test means it to.
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }

    /// <summary>
    /// Two openssl s_server processes on localhost: one with a certificate signed by a throwaway CA
    /// that Mono's user store is made to trust, one with a self-signed certificate.
    /// </summary>
    public sealed class TlsServers : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string mStore = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
        private readonly HashSet<string> mStoreBefore;
        private readonly List<Process> mServers = new List<Process>();

        public string TrustedUrl { get; }

        public string SelfSignedUrl { get; }

        public TlsServers()
        {
            Directory.CreateDirectory(mFolder);
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=TestCA -keyout ca.key -out ca.pem");
            Run("openssl", "req -newkey rsa:2048 -nodes -subj /CN=localhost -addext subjectAltName=DNS:localhost -keyout trusted.key -out trusted.csr");
            Run("openssl", "x509 -req -days 1 -copy_extensions copy -CA ca.pem -CAkey ca.key -CAcreateserial -in trusted.csr -out trusted.pem");
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -addext subjectAltName=DNS:localhost -keyout self.key -out self.pem");

            // cert-sync is the only way Mono trusts a CA; the files it adds are removed again on Dispose.
            mStoreBefore = StoreFiles();
            Run("cert-sync", "--quiet --user ca.pem");

            TrustedUrl = Serve("trusted");
            SelfSignedUrl = Serve("self");
        }

        private HashSet<string> StoreFiles()
        {
            return new HashSet<string>(Directory.Exists(mStore) ? Directory.GetFiles(mStore, "*", SearchOption.AllDirectories) : new string[0]);
        }

        private Process Start(string aProgram, string aArguments)
        {
            // Errors are read synchronously, and the servers' quiet output not at all, because
            // asynchronous reads hold pool threads that the client's timeouts need.
            ProcessStartInfo info = new ProcessStartInfo(aProgram, aArguments)
            {
                WorkingDirectory = mFolder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };
            return Process.Start(info);
        }

        private void Run(string aProgram, string aArguments)
        {
            using (Process process = Start(aProgram, aArguments))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(aProgram + " " + aArguments + " failed: " + errors);
            }
        }

        private string Serve(string aName)
        {
            int port = Host.FreePort();
            mServers.Add(Start("openssl", "s_server -quiet -www -accept 127.0.0.1:" + port + " -cert " + aName + ".pem -key " + aName + ".key"));

            for (int attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return "https://localhost:" + port + "/";
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            throw new InvalidOperationException("openssl s_server did not start on port " + port);
        }

        public void Dispose()
        {
            foreach (Process server in mServers)
            {
                server.Kill();
                server.Dispose();
            }

            foreach (string file in StoreFiles().Where(aFile => !mStoreBefore.Contains(aFile)))
                File.Delete(file);

            Directory.Delete(mFolder, true);
        }
    }
}
