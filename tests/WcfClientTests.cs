/*
 * Runs WcfClient.ExecuteRequest end to end against a WcfServerStub host on a free loopback port,
 * writing a fresh client configuration file per case. Each check compares the returned bytes with
 * what the host sends back and searches the shared log for the entry the call should have written.
 * A new GUID in every request keeps entries from earlier calls and tests from matching. The last
 * test calls the generated WcfServicesClient proxy directly, with no configuration file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using WcfClientLibrary.WcfServerReference;
using Xunit;

namespace WcfClientLibrary.Tests
{
    public class WcfClientTests
    {
        /// <summary>
        /// The tests expect the library to write its log here in the current directory; the file
        /// keeps growing across tests.
        /// </summary>
        private static readonly string LogFile = Path.Combine(Directory.GetCurrentDirectory(), "WcfClientLibrary.log");
        /// <summary>
        /// xUnit creates a new class instance per test, so each test gets its own client.
        /// </summary>
        private readonly IWcfClient client = new WcfClient();

        private static string ClientConfig(string sendTimeout, params string[] endpoints)
        {
            // Endpoints written by Endpoint carry no bindingConfiguration, so this sendTimeout
            // reaches them only if the single basic entry is applied; the silent-listener case
            // depends on that.
            return TestFiles.Config("<bindings><basicHttpBinding><binding name=\"basic\" sendTimeout=\"" + sendTimeout + "\"/></basicHttpBinding></bindings><client>" + string.Join("", endpoints) + "</client>");
        }

        private static string Endpoint(string name, string address)
        {
            return "<endpoint name=\"" + name + "\" address=\"" + address + "\" binding=\"basicHttpBinding\" contract=\"" + TestFiles.Contract + "\"/>";
        }

        private static string Log()
        {
            // FileShare.ReadWrite lets the read open the file while another handle still has it
            // open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        private static string Request()
        {
            // Well-formed XML, so the host's LoadXml accepts it and OuterXml returns the same
            // text; the GUID makes each request unique in the log.
            return "<calc id=\"" + Guid.NewGuid() + "\">2+2</calc>";
        }

        [Fact]
        public void CalcZervRequestReturnsServerAnswerAndIsLogged()
        {
            string address = TestFiles.FreeAddress();
            using (WcfServerStub.Program.Open(address))
            {
                // Other is declared first at an address nothing listens on, so an answer proves
                // the Main name was used.
                string config = ClientConfig("00:00:30", Endpoint("Other", TestFiles.FreeAddress()), Endpoint("Main", address));
                string byName = Request();
                string byNameAndAddress = Request();

                // Empty reserve name and address strings leave both unset.
                Assert.Equal(byName, Encoding.UTF8.GetString(client.ExecuteRequest(config, "Main", "", "", byName, "CalcZerv")));
                // The address equals Main's, so name and address together still match one
                // endpoint.
                Assert.Equal(byNameAndAddress, Encoding.UTF8.GetString(client.ExecuteRequest(config, "Main", "", address, byNameAndAddress, "CalcZerv")));
                Assert.Contains("Запрос к серверу учета - " + byName, Log());
            }
        }

        [Fact]
        public void FileServerRequestGoesToReserveWhenMainIsDown()
        {
            string address = TestFiles.FreeAddress();
            using (WcfServerStub.Program.Open(address))
            {
                // Main points at a port FreeAddress has released, so its call fails and the answer
                // has to come from Reserve.
                string config = ClientConfig("00:00:30", Endpoint("Main", TestFiles.FreeAddress()), Endpoint("Reserve", address));
                string request = Request();

                Assert.Equal(request, Encoding.UTF8.GetString(client.ExecuteRequest(config, "Main", "Reserve", "", request, "FileServer")));
                string log = Log();
                // The failure on Main is expected as a client-side error entry, followed by an
                // entry for the reserve request.
                Assert.Contains("Ошибка WCF клиента при обращении к серверу FileServer; Запрос - " + request, log);
                Assert.Contains("Запрос к резервному серверу FileServer - " + request, log);
            }
        }

        [Fact]
        public void FailuresReturnNullAndAreLogged()
        {
            string address = TestFiles.FreeAddress();
            using (WcfServerStub.Program.Open(address))
            {
                string config = ClientConfig("00:00:30", Endpoint("Main", address));
                string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
                string notXml = "not xml " + Guid.NewGuid();
                // An empty config path, a missing file and an unknown endpoint name each give null
                // and log their error text.
                AssertFails("", "Main", "Не указан конфигурационный файл");
                AssertFails(missing, "Main", "Не найден конфигурационный файл \"" + missing + "\"");
                AssertFails(config, "Missing", "В конфигурационном файле нет определения конечной точки с контрактом \"" + TestFiles.Contract + "\" и именем \"Missing\"");
                // LoadXml on the host throws on this text, so the fault comes back as null and a
                // server-side error entry.
                Assert.Null(client.ExecuteRequest(config, "Main", "", "", notXml, "CalcZerv"));
                Assert.Contains("Ошибка WCF сервера при обращении к серверу учета; Запрос - " + notXml, Log());
                // A listener that never answers, so the short sendTimeout always runs out; a
                // timeout is not retried on the reserve endpoint.
                TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                string request = Request();
                string silentConfig = ClientConfig("00:00:00.500", Endpoint("Main", "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/WcfServices"));
                // The reserve name is Main again; only a null result and the logged server error
                // are expected.
                Assert.Null(client.ExecuteRequest(silentConfig, "Main", "Main", "", request, "FileServer"));
                Assert.Contains("2Ошибка WCF сервера при обращении к серверу FileServer; Запрос - " + request, Log());
                silent.Stop();
            }
        }

        private void AssertFails(string config, string endpointName, string error)
        {
            string request = Request();
            Assert.Null(client.ExecuteRequest(config, endpointName, "", "", request, "CalcZerv"));
            // The entry must hold the request immediately followed by the error text.
            Assert.Contains("Запрос - " + request + "; Ошибка - " + error, Log());
        }

        [Fact]
        public void GeneratedProxyCallsAllThreeOperations()
        {
            string address = TestFiles.FreeAddress();
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            using (WcfServerStub.Program.Open(address))
            {
                // Binding and address are given in code, so no configuration file is read; the
                // temp file's path is the request GetFile reads on the host.
                WcfServicesClient proxy = new WcfServicesClient(new BasicHttpBinding(), new EndpointAddress(address));
                TimeSpan timeout = TimeSpan.FromSeconds(30);

                Assert.Equal("<a>1</a>", Encoding.UTF8.GetString(proxy.GetDataFromCalcZerv("<a>1</a>", timeout)));
                Assert.Equal("plain text", Encoding.UTF8.GetString(proxy.GetDataFromZerver("plain text", timeout)));
                Assert.Equal(new byte[] { 1, 2, 3 }, proxy.GetFile(file, timeout));
                proxy.Close();
            }
        }
    }
}
