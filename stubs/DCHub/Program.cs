// A stand-in for a DC (NMDC) hub, for running DCProxyLib and its example on a machine that has no hub.
// No registry serves one, so this does the routing that the proxy's code sends and expects, and no more.
// Usage: DCHub.exe PORT (listens on 127.0.0.1:PORT)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DCHub
{
    class Program
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
        static readonly Dictionary<string, User> users = new Dictionary<string, User>();

        class User
        {
            public TcpClient Client;
            public string Nick;
            public string MyInfo;

            public void Send(string text)
            {
                byte[] bytes = Latin1.GetBytes(text);
                lock (this)
                {
                    try { Client.GetStream().Write(bytes, 0, bytes.Length); }
                    catch (IOException) { }
                }
            }
        }

        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("DC hub stand-in listening on " + listener.LocalEndpoint);
            while (true)
            {
                User user = new User { Client = listener.AcceptTcpClient() };
                new Thread(() => Serve(user)).Start();
            }
        }

        static void Serve(User user)
        {
            user.Send("$Lock EXTENDEDPROTOCOL_DCHub Pk=DCHub|$HubName DCHub stand-in|");
            string buffer = "";
            byte[] bytes = new byte[4096];
            int read;
            try
            {
                while ((read = user.Client.GetStream().Read(bytes, 0, bytes.Length)) > 0)
                {
                    buffer += Latin1.GetString(bytes, 0, read);
                    for (int end; (end = buffer.IndexOf('|')) >= 0; buffer = buffer.Substring(end + 1))
                    {
                        Handle(user, buffer.Substring(0, end + 1));
                    }
                }
            }
            catch (IOException) { }

            if (user.Nick != null)
            {
                lock (users) users.Remove(user.Nick);
                SendToAll("$Quit " + user.Nick + "|", null);
            }
            user.Client.Close();
        }

        static void Handle(User user, string line)
        {
            string[] words = line.TrimEnd('|').Split(' ');
            switch (words[0])
            {
                case "$ValidateNick":
                    lock (users)
                    {
                        if (users.ContainsKey(words[1]))
                        {
                            user.Send("$ValidateDenide " + words[1] + "|");
                            return;
                        }
                        users[words[1]] = user;
                    }
                    user.Nick = words[1];
                    user.Send("$Hello " + user.Nick + "|");
                    break;

                case "$Key":
                case "$Supports":
                case "$Version":
                    break;

                case "$MyINFO":
                    user.MyInfo = line;
                    SendToAll(line, null);
                    break;

                case "$GetNickList":
                    User[] all;
                    lock (users) all = users.Values.ToArray();
                    user.Send("$NickList " + string.Concat(all.Select(u => u.Nick + "$$")) + "|" +
                        string.Concat(all.Where(u => u != user && u.MyInfo != null).Select(u => u.MyInfo)));
                    break;

                case "$To:":
                case "$ConnectToMe":
                    SendTo(words[1], line);
                    break;

                case "$RevConnectToMe":
                    SendTo(words[2], line);
                    break;

                case "$Search":
                    SendToAll(line, user);
                    break;

                case "$SR":
                    int target = line.LastIndexOf('\u0005');
                    SendTo(line.Substring(target + 1, line.Length - target - 2), line.Substring(0, target) + "|");
                    break;

                // Any user may force-move another in this stub, whereas NMDC hubs accept
                // $OpForceMove only from operators.
                case "$OpForceMove":
                    // $OpForceMove $Who:nick$Where:host:port$Msg:text|
                    string[] fields = line.Split('$');
                    User moved = Find(fields[2].Substring("Who:".Length));
                    if (moved != null)
                    {
                        moved.Send("$ForceMove " + fields[3].Substring("Where:".Length) + "|");
                        moved.Client.Client.Shutdown(SocketShutdown.Both);
                    }
                    break;

                default:
                    if (line.StartsWith("<")) SendToAll(line, null);
                    break;
            }
        }

        static User Find(string nick)
        {
            User user;
            lock (users) users.TryGetValue(nick, out user);
            return user;
        }

        static void SendTo(string nick, string line)
        {
            User user = Find(nick);
            if (user != null) user.Send(line);
        }

        static void SendToAll(string line, User except)
        {
            User[] all;
            lock (users) all = users.Values.Where(u => u != except).ToArray();
            foreach (User user in all) user.Send(line);
        }
    }
}
