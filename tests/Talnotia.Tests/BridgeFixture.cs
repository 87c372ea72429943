using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Talnotia.Bridge.Service;
using Xunit;

namespace Talnotia.Tests
{
    /// <summary>
    /// One bridge for all tests, set up as a run here is: the registry in a temporary folder, the
    /// stand-in bank server, stubs/ on PATH, a terminal configured and initialized through the
    /// library, and the service started through its own OnStart.
    /// </summary>
    public class BridgeFixture : IDisposable
    {
        public const string Email = "shop@example.mn";
        public const string Password = "secret";
        public readonly BankServer Server;
        public readonly string Port = "TEST" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string ApiUrl;
        public readonly JObject ConfigureResult;
        public readonly JObject InitResult;

        public BridgeFixture()
        {
            // Walk up from the test output folder until one holds stubs/. If none does,
            // GetDirectoryName eventually returns null and Path.Combine throws.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            // Each run gets a fresh registry folder, so no initialization from an earlier run is
            // present and the library's run-once checks start clean.
            string registry = Path.Combine(Path.GetTempPath(), "talnotia-registry-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(registry);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            // The stubs are put first so they shadow programs of the same name. The ":" separator
            // suits a Unix-style PATH only.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));

            // Binding to port 0 lets the system pick a free port. It is released again so the bank
            // server can listen on it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            ApiUrl = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // This must be set before Configure and Initialize below, since both talk to this
            // server.
            Environment.SetEnvironmentVariable(DBUtils.API_URL_SETTING, ApiUrl);
            Server = new BankServer(Email, Password);
            Server.Start(ApiUrl + "/");

            // Configure comes first because it stores the port that Initialize and later jobs read
            // back.
            ConfigureResult = JObject.Parse(TalnoTiaTransaction.Configure(Port));
            InitResult = JObject.Parse(TalnoTiaTransaction.Initialize("C-1001", "R-2001", Email, Password, Port));
            new TestService().Start();
            // Waits at most 50 × 100 ms = 5 s. The fixture does not fail if the service never
            // listens; the tests then fail when they connect.
            for (int i = 0; i < 50 && !Listening(); i++)
            {
                Thread.Sleep(100);
            }
        }

        private static bool Listening()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 27028))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Where the stand-in terminal keeps its state (settings, card, journal) between calls.</summary>
        public string TerminalStatePath
        {
            get { return Path.Combine(Path.GetTempPath(), "talnotia-terminal-" + Port + ".json"); }
        }

        /// <summary>POSTs a request to the service as the POS does.</summary>
        public JObject Post(string serviceName, object serviceParams)
        {
            return Send(new JObject(new JProperty("service_name", serviceName),
                new JProperty("service_params", JObject.FromObject(serviceParams))).ToString());
        }

        public JObject Send(string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:27028/");
            request.Method = "POST";
            // 200000 ms = 200 s, so jobs that wait on the terminal are not cut off by the client.
            request.Timeout = 200000;
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        public void Dispose()
        {
            // Only the bank server is stopped. The service and the temporary registry folder are
            // left as they are.
            Server.Stop();
        }

        /// <summary>
        /// This subclass exists only to reach the protected OnStart.
        /// </summary>
        private class TestService : global::ElviZa.ElviZa
        {
            public void Start()
            {
                OnStart(new string[0]);
            }
        }
    }

    /// <summary>
    /// All test classes share this one fixture and its registry and environment. Tests that change
    /// settings restore them in finally blocks.
    /// </summary>
    [CollectionDefinition("bridge")]
    public class BridgeCollection : ICollectionFixture<BridgeFixture>
    {
    }
}
