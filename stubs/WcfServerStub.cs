// Stand-in for the real WCF server, which is outside this code: it hosts the contract IWcfServices
// on basicHttpBinding at the address given on the command line and answers from the request.
using System;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml;
using WcfClientLibrary.WcfServerReference;

namespace WcfServerStub
{
    public class WcfServices : IWcfServices
    {
        /// <summary>
        /// Answers with the request document's UTF-8 bytes; a request that is not XML throws, so
        /// the caller sees a fault.
        /// </summary>
        public byte[] GetDataFromCalcZerv(string xmlRequest, TimeSpan clientTimeout)
        {
            Console.WriteLine("GetDataFromCalcZerv ({0}): {1}", clientTimeout, xmlRequest);
            XmlDocument document = new XmlDocument();
            document.LoadXml(xmlRequest);
            return Encoding.UTF8.GetBytes(document.OuterXml);
        }

        public byte[] GetDataFromZerver(string strRequest, TimeSpan clientTimeout)
        {
            Console.WriteLine("GetDataFromZerver ({0}): {1}", clientTimeout, strRequest);
            return Encoding.UTF8.GetBytes(strRequest);
        }

        public byte[] GetFile(string strRequest, TimeSpan clientTimeout)
        {
            Console.WriteLine("GetFile ({0}): {1}", clientTimeout, strRequest);
            return File.ReadAllBytes(strRequest);
        }
    }

    public static class Program
    {
        public static ServiceHost Open(string address)
        {
            ServiceHost host = new ServiceHost(typeof(WcfServices));
            host.AddServiceEndpoint(typeof(IWcfServices), new BasicHttpBinding(), address);
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            Open(args[0]);
            Console.WriteLine("Listening on {0}; stop with Ctrl+C", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
