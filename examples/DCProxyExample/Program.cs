using System;
using DCProxyLib;

namespace DCProxyExample
{
    // Usage: DCProxyExample.exe HUBHOST HUBPORT PROXYPORT
    // Proxies the hub at HUBHOST:HUBPORT on PROXYPORT and prints every proxy object event;
    // stops when a line is read from standard input, or when it ends.
    class Program
    {
        static void Main(string[] args)
        {
            DCProxyCore proxy = new DCProxyCore();
            proxy.RemoteHub = args[0];
            proxy.RemoteHubPort = int.Parse(args[1]);
            proxy.ProxyPort = int.Parse(args[2]);
            proxy.ProxyObjectAdded += (sender, e) => Print("added", e.Object);
            proxy.ProxyObjectUpdated += (sender, e) => Print("updated", e.Object);
            proxy.ProxyObjectRemoved += (sender, e) => Print("removed", e.Object);

            proxy.Start();
            Console.ReadLine();
            proxy.Stop();
        }

        static void Print(string what, ProxyObject obj)
        {
            Console.WriteLine(what + " " + obj.Name + " " + obj.Flags + " up=" + obj.TransferedUp + " down=" + obj.TransferedDown);
        }
    }
}
