// Stand-in for the relay server that the mod talks to: it serves /mod on 127.0.0.1 with the
// sub-protocol rwrs.mod, prints every message from the mod as one line of JSON text (binary frames
// are gzip: unpacked), and sends each line typed into it to every connected mod.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Relay
{
    public class ModService : WebSocketBehavior
    {
        /// <summary>Where each message from the mod goes: the console, unless the host points it elsewhere.</summary>
        public static Action<string> Received = Console.WriteLine;

        public ModService()
        {
            Protocol = "rwrs.mod";
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsText)
            {
                Received(e.Data);
                return;
            }
            using var reader = new StreamReader(new GZipStream(new MemoryStream(e.RawData), CompressionMode.Decompress), Encoding.UTF8);
            Received(reader.ReadToEnd());
        }
    }

    public static class Program
    {
        public static WebSocketServer Listen(int port)
        {
            var server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<ModService>("/mod");
            server.Start();
            return server;
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var server = Listen(port);
            Console.Error.WriteLine($"Relay listening on ws://127.0.0.1:{port}/mod; type a JSON line to send it to the mod");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0) server.WebSocketServices["/mod"].Sessions.Broadcast(line);
            }
            server.Stop();
        }
    }
}
