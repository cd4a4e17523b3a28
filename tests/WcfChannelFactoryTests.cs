/*
 * Checks how WcfChannelFactory<IWcfServices> builds its ServiceEndpoint from a client
 * configuration file. It covers which client endpoint is picked from the contract, an optional
 * name and an optional address, and which ArgumentException message comes back when none fits. It
 * also checks that binding settings, identity, address headers and endpoint behaviors are carried
 * over from the file. The tests only inspect the resulting Endpoint and never open a channel, so
 * the port 9 loopback addresses are not contacted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using WcfClientLibrary.WcfServerReference;
using Xunit;

namespace WcfClientLibrary.Tests
{
    public class WcfChannelFactoryTests
    {
        /// <summary>
        /// Written once to a temp file and shared by the class. Each binding entry has its own
        /// sendTimeout, 60 to 64 seconds, so an endpoint's SendTimeout shows which entry it got;
        /// Basic names entry b (61 s), not a. Other comes first but carries a foreign contract, so
        /// a match must skip it.
        /// </summary>
        private static readonly string Config = TestFiles.Config(
            "<bindings>" +
            "<basicHttpBinding><binding name=\"a\" sendTimeout=\"00:01:00\"/><binding name=\"b\" sendTimeout=\"00:01:01\"/></basicHttpBinding>" +
            "<netTcpBinding><binding name=\"t\" sendTimeout=\"00:01:02\"/></netTcpBinding>" +
            "<customBinding><binding name=\"c\" sendTimeout=\"00:01:03\"><textMessageEncoding/><httpTransport/></binding></customBinding>" +
            "<ws2007FederationHttpBinding><binding name=\"f\" sendTimeout=\"00:01:04\"/></ws2007FederationHttpBinding>" +
            "</bindings>" +
            "<behaviors><endpointBehaviors><behavior name=\"bh\"><dataContractSerializer maxItemsInObjectGraph=\"1000\"/><clientVia viaUri=\"http://127.0.0.1:9/via\"/></behavior></endpointBehaviors></behaviors>" +
            "<client>" +
            "<endpoint name=\"Other\" address=\"http://127.0.0.1:9/o\" binding=\"basicHttpBinding\" contract=\"Other.IContract\"/>" +
            "<endpoint name=\"Basic\" address=\"http://127.0.0.1:9/b\" binding=\"basicHttpBinding\" bindingConfiguration=\"b\" contract=\"" + TestFiles.Contract + "\" behaviorConfiguration=\"bh\">" +
            "<identity><dns value=\"host.test\"/></identity><headers><Tenant xmlns=\"urn:test\">7</Tenant></headers></endpoint>" +
            "<endpoint name=\"Tcp\" address=\"net.tcp://127.0.0.1:9/t\" binding=\"netTcpBinding\" contract=\"" + TestFiles.Contract + "\">" +
            "<identity><userPrincipalName value=\"user@test\"/></identity></endpoint>" +
            "<endpoint name=\"Custom\" address=\"http://127.0.0.1:9/c\" binding=\"customBinding\" contract=\"" + TestFiles.Contract + "\">" +
            "<identity><servicePrincipalName value=\"host/test\"/></identity></endpoint>" +
            "<endpoint name=\"Federation\" address=\"http://127.0.0.1:9/f\" binding=\"ws2007FederationHttpBinding\" contract=\"" + TestFiles.Contract + "\"/>" +
            "</client>");

        /// <summary>
        /// A null address builds no EndpointAddress, so only the contract and the name, which may
        /// also be null, filter the endpoints.
        /// </summary>
        private static ServiceEndpoint Endpoint(string name, string address)
        {
            return new WcfChannelFactory<IWcfServices>(Config, name, address == null ? null : new EndpointAddress(address)).Endpoint;
        }

        /// <summary>
        /// Returns the message so a test can check which criteria it quotes; Assert.Throws fails if
        /// nothing or another exception type is thrown.
        /// </summary>
        private static string FilterError(string config, string name, string address)
        {
            return Assert.Throws<ArgumentException>(() => new WcfChannelFactory<IWcfServices>(config, name, address == null ? null : new EndpointAddress(address))).Message;
        }

        [Fact]
        public void EndpointIsChosenByContractNameAndAddress()
        {
            // Given only the file, the first endpoint with the IWcfServices contract is expected:
            // Basic, not Other.
            Assert.Equal("http://127.0.0.1:9/b", new WcfChannelFactory<IWcfServices>(Config).Endpoint.Address.Uri.ToString());
            Assert.Equal("net.tcp://127.0.0.1:9/t", Endpoint("Tcp", null).Address.Uri.ToString());
            // The address alone selects Custom.
            Assert.IsType<CustomBinding>(Endpoint(null, "http://127.0.0.1:9/c").Binding);
            // A name and an address that belong to the same endpoint are accepted together.
            Assert.IsType<WS2007FederationHttpBinding>(Endpoint("Federation", "http://127.0.0.1:9/f").Binding);

            string noContract = TestFiles.Config("<client><endpoint address=\"http://127.0.0.1:9/o\" binding=\"basicHttpBinding\" contract=\"Other.IContract\"/></client>");
            Assert.Contains("с контрактом \"" + TestFiles.Contract + "\" для", FilterError(noContract, null, null));
            Assert.Contains("именем \"Missing\" для", FilterError(Config, "Missing", null));
            Assert.Contains("адресом \"http://127.0.0.1:9/x\" для", FilterError(Config, null, "http://127.0.0.1:9/x"));
            // Basic and the Custom address both exist but on different endpoints, so nothing
            // matches and the message quotes both.
            Assert.Contains("именем \"Basic\" и адресом \"http://127.0.0.1:9/c\"", FilterError(Config, "Basic", "http://127.0.0.1:9/c"));
            // A missing file surfaces as FileNotFoundException, not ArgumentException.
            Assert.Throws<FileNotFoundException>(() => new WcfChannelFactory<IWcfServices>(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config")));
        }

        [Fact]
        public void BindingIdentityAndHeadersComeFromTheFile()
        {
            // Tcp and Custom give no bindingConfiguration, yet 62 and 63 seconds are expected, the
            // timeouts of the only entry of their binding type; the identity element decides the
            // EndpointIdentity class.
            AssertEndpoint("Basic", typeof(BasicHttpBinding), 61, typeof(DnsEndpointIdentity), "host.test");
            AssertEndpoint("Tcp", typeof(NetTcpBinding), 62, typeof(UpnEndpointIdentity), "user@test");
            AssertEndpoint("Custom", typeof(CustomBinding), 63, typeof(SpnEndpointIdentity), "host/test");
            // Federation declares no identity element, so only its binding and timeout are
            // checked.
            ServiceEndpoint federation = Endpoint("Federation", null);
            Assert.IsType<WS2007FederationHttpBinding>(federation.Binding);
            Assert.Equal(TimeSpan.FromSeconds(64), federation.Binding.SendTimeout);

            // Single also proves that exactly one header, the Tenant element, is copied from the
            // headers block.
            AddressHeader header = Endpoint("Basic", null).Address.Headers.Single();
            Assert.Equal("Tenant", header.Name);
            Assert.Equal("urn:test", header.Namespace);
        }

        private static void AssertEndpoint(string name, Type binding, int sendTimeoutSeconds, Type identity, string identityValue)
        {
            ServiceEndpoint endpoint = Endpoint(name, null);
            Assert.IsType(binding, endpoint.Binding);
            Assert.Equal(TimeSpan.FromSeconds(sendTimeoutSeconds), endpoint.Binding.SendTimeout);
            Assert.IsType(identity, endpoint.Address.Identity);
            Assert.Equal(identityValue, endpoint.Address.Identity.IdentityClaim.Resource);
        }

        [Fact]
        public void BehaviorsComeFromBehaviorConfiguration()
        {
            KeyedByTypeCollection<IEndpointBehavior> behaviors = Endpoint("Basic", null).Behaviors;
            // Both behaviors come from the bh entry that Basic names in behaviorConfiguration; the
            // serializer behavior is matched by type name rather than Find<T>.
            Assert.Equal(new Uri("http://127.0.0.1:9/via"), behaviors.Find<ClientViaBehavior>().Uri);
            Assert.Contains(behaviors, behavior => behavior.GetType().Name == "DataContractSerializerServiceBehavior");
        }
    }
}
