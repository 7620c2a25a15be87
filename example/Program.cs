// The example: `dotnet run --project example [--root <dir>] [--port <n> | --join 127.0.0.1:<n>]` starts the game with the plug-in (as a server others can join, or joining one) and reads the player's input, one command a line, from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = Directory.GetCurrentDirectory();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--root") root = args[i + 1];
                // --port <n>: others can join this game on 127.0.0.1:<n>; --join <address:port>: this game joins that one.
                if (args[i] == "--port") ZNet.s_listenPort = int.Parse(args[i + 1]);
                if (args[i] == "--join") ZNet.s_joinAddress = args[i + 1];
            }

            var host = new Host();
            host.Start(root);
            string line;
            if (ZNet.instance != null && ZNet.instance.IsNetworked()) RunNetworked(host);
            else
                while ((line = System.Console.In.ReadLine()) != null) host.Run(line);
            host.Stop();
            return 0;
        }

        // With others the world runs on between commands, in real time. At the end of input a client leaves;
        // a server plays on until the players who joined have left (or nobody came within a minute).
        static void RunNetworked(Host host)
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                // The raw input stream: a line awaited here holds none of the console's locks.
                using var input = new StreamReader(System.Console.OpenStandardInput());
                string read;
                while ((read = input.ReadLine()) != null) lines.Add(read);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            bool server = ZNet.instance.IsServer(), hadPeer = false;
            Stopwatch idle = null;
            while (ZNet.instance != null)
            {
                if (lines.TryTake(out string line)) { host.Run(line); continue; }
                int peers = ZNet.instance.GetPeerConnections();
                hadPeer |= peers > 0;
                if (lines.IsCompleted)
                {
                    if (!server || (hadPeer && peers == 0)) break;
                    idle ??= Stopwatch.StartNew();
                    if (!hadPeer && idle.Elapsed.TotalSeconds > 60) break;
                }
                Host.Frame();
            }
        }
    }
}
