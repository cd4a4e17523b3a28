using System;
using System.Text;
using WcfClientLibrary;

namespace WcfClientExample
{
    /// <summary>
    /// Does a caller's part: passes its six arguments (configuration file, endpoint name, reserve
    /// endpoint name, address, request, server name) to ExecuteRequest and prints the answer.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            IWcfClient client = new WcfClient();
            byte[] answer = client.ExecuteRequest(args[0], args[1], args[2], args[3], args[4], args[5]);
            Console.WriteLine(answer == null ? "null" : Encoding.UTF8.GetString(answer));
        }
    }
}
