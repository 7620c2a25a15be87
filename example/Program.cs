// The example: `dotnet run --project example [--root <dir>]` starts the game with the plug-in and reads the player's input, one command a line, from standard input.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = Directory.GetCurrentDirectory();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--root") root = args[i + 1];

            var host = new Host();
            host.Start(root);
            string line;
            while ((line = System.Console.In.ReadLine()) != null) host.Run(line);
            host.Stop();
            return 0;
        }
    }
}
