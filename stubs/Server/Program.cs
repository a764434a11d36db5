using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Server
{
    /// <summary>
    /// Starts the stand-in at the addresses in the given settings file (src/App.config by default).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string config = args.Length > 0 ? args[0] : "src/App.config";
            var settings = new NameValueCollection();
            foreach (var add in XDocument.Load(config).Descendants("appSettings").Elements("add"))
            {
                settings[(string)add.Attribute("key")] = (string)add.Attribute("value");
            }
            var server = new StandInServer(settings);
            server.Start();
            Console.WriteLine($"Stand-in server running for {config}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
