using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Birdheim.Tests
{
    // Two examples over loopback: one listening as the server, one joining it as a client.
    public class TwoPlayerTests
    {
        static string Cfg(string root, string text)
        {
            string file = Play.SettingsFile(root);
            File.WriteAllText(file, text);
            return file;
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process Start(string root, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = root,
            };
            foreach (string a in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "example.dll"), "--root", root }) start.ArgumentList.Add(a);
            foreach (string a in args) start.ArgumentList.Add(a);
            return Process.Start(start);
        }

        [Fact]
        public void ServerSettingsWinOnTheClientReadOnlyAndItsOwnFileStays()
        {
            string serverRoot = Play.FreshRoot(), clientRoot = Play.FreshRoot();
            Cfg(serverRoot, "[Bird]\nStarterBird = true\n[Cargo]\nEnabled = false\n");
            string clientFile = Cfg(clientRoot, "[Bird]\nStarterBird = true\n[Cargo]\nEnabled = true\n");
            int port = FreePort();

            using Process server = Start(serverRoot, "--port", port.ToString());
            var serverLog = new StringBuilder();
            using var listening = new ManualResetEventSlim();
            server.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (serverLog) serverLog.AppendLine(e.Data);
                if (e.Data.Contains("[net] listening")) listening.Set();
            };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            try
            {
                Assert.True(listening.Wait(TimeSpan.FromSeconds(60)), "the server never listened");

                using Process client = Start(clientRoot, "--join", "127.0.0.1:" + port);
                var clientError = client.StandardError.ReadToEndAsync();
                client.StandardInput.Write("wait 2\nsettings Cargo.Enabled\npress Tab\nclick minimize\nwait 0.5\n");
                client.StandardInput.Close();
                string output = client.StandardOutput.ReadToEnd();
                client.WaitForExit();
                output += clientError.Result;

                Assert.Contains("[net] joined the server of", output);
                Assert.Contains("settings: the server's", output);
                Assert.Contains("setting: Cargo.Enabled = false (read-only)", output);
                Assert.Contains("settings: this player's own again", output);
                string file = File.ReadAllText(clientFile);
                string cargo = file.Substring(file.IndexOf("[Cargo]", StringComparison.Ordinal));
                Assert.Matches(@"(?m)^Enabled = true$", cargo.Substring(0, cargo.IndexOf("\n[", 1, StringComparison.Ordinal)));
                Assert.Matches(@"(?m)^Minimized = true$", file);
            }
            finally
            {
                if (!server.HasExited) server.Kill();
            }
        }
    }
}
