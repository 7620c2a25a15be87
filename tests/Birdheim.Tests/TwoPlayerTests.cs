/*
 * Runs the example as two separate dotnet processes over loopback: a server started on a free port
 * and a client that joins it. Server returns only once the server has printed that it is
 * listening, then writes any commands to its input. Client runs a script to the end through
 * Play.Run and returns what it printed. One test checks that the server's settings show on the
 * client as read-only while the client's own file keeps its value. The other checks that a ship
 * sailed by the server keeps the client's body at the same spot while its bird flies. Each test
 * kills the server in finally if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Birdheim.Tests
{
    // Two examples over loopback: one listening as the server, one joining it as a client.
    public class TwoPlayerTests
    {
        /// <summary>
        /// Overwrites the settings file that Play.SettingsFile names for this root and returns its
        /// path, so the test can read it back afterwards.
        /// </summary>
        static string Cfg(string root, string text)
        {
            string file = Play.SettingsFile(root);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Binding port 0 lets the operating system pick a free port; the listener is stopped at
        /// once so that the server process can bind that port.
        /// </summary>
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
            // Redirecting the streams requires UseShellExecute to be false; the working directory
            // is the player's root.
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = root,
            };
            // Runs example.dll from the test's output directory with --root first, then the
            // caller's arguments.
            foreach (string a in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "example.dll"), "--root", root }) start.ArgumentList.Add(a);
            foreach (string a in args) start.ArgumentList.Add(a);
            return Process.Start(start);
        }

        // A server on a free port, once it listens, with these commands on its input (or none yet).
        static Process Server(string root, out int port, string commands = null)
        {
            port = FreePort();
            Process server = Start(root, "--port", port.ToString());
            var listening = new ManualResetEventSlim();
            // The handler is attached before reading starts, so the listening line cannot be
            // missed.
            server.OutputDataReceived += (_, e) => { if (e.Data != null && e.Data.Contains("[net] listening")) listening.Set(); };
            server.BeginOutputReadLine();
            // Standard error is drained as well, so the server does not block on a full pipe.
            server.BeginErrorReadLine();
            Assert.True(listening.Wait(TimeSpan.FromSeconds(60)), "the server never listened");
            if (commands != null)
            {
                server.StandardInput.Write(commands);
                // Closing the input marks the end of the commands; with no commands, the input
                // stays open.
                server.StandardInput.Close();
            }
            return server;
        }

        // A client that joins, plays these commands and leaves; what it printed.
        static string Client(string root, int port, string commands) => Play.Run(commands, root, "--join", "127.0.0.1:" + port);

        [Fact]
        public void ServerSettingsWinOnTheClientReadOnlyAndItsOwnFileStays()
        {
            string serverRoot = Play.FreshRoot(), clientRoot = Play.FreshRoot();
            // Server and client disagree only on Cargo.Enabled, so the value the client reports
            // shows whose settings are in force.
            Cfg(serverRoot, "[Bird]\nStarterBird = true\n[Cargo]\nEnabled = false\n");
            string clientFile = Cfg(clientRoot, "[Bird]\nStarterBird = true\n[Cargo]\nEnabled = true\n");

            using Process server = Server(serverRoot, out int port);
            try
            {
                string output = Client(clientRoot, port, "wait 2\nsettings Cargo.Enabled\npress Tab\nclick minimize\nwait 0.5\n");

                Assert.Contains("[net] joined the server of", output);
                Assert.Contains("settings: the server's", output);
                Assert.Contains("setting: Cargo.Enabled = false (read-only)", output);
                Assert.Contains("settings: this player's own again", output);
                string file = File.ReadAllText(clientFile);
                // Takes the text from [Cargo] up to the next section header, searching from index
                // 1 so the [Cargo] header itself is skipped; this makes sure the Enabled line
                // checked belongs to that section.
                string cargo = file.Substring(file.IndexOf("[Cargo]", StringComparison.Ordinal));
                Assert.Matches(@"(?m)^Enabled = true$", cargo.Substring(0, cargo.IndexOf("\n[", 1, StringComparison.Ordinal)));
                // The Minimized value set by "click minimize" shows that the client did write its
                // file during the session, yet its Cargo value stayed true.
                Assert.Matches(@"(?m)^Minimized = true$", file);
            }
            finally
            {
                if (!server.HasExited) server.Kill();
            }
        }

        // JOBS 16: the server sails a karve with the client aboard, who flies its bird for 20 s; the ship, owned by the
        // server, carries the kneeling body along at its spot on the deck, and it is still aboard after the flight.
        [Fact]
        public void AShipAnotherSailsCarriesTheBodyAtItsSpotWhileTheBirdIsFlown()
        {
            string serverRoot = Play.FreshRoot("[Bird]\nStarterBird = true\n"), clientRoot = Play.FreshRoot();
            // Both players walk the same path for 16 s, so the client ends up near where the
            // server spawns the Karve.
            const string ToTheSea = "look -100 1.6 0\ndown Forward\nwait 16\n";
            using Process server = Server(serverRoot, out int port, "wait 3\n" + ToTheSea + "/spawn Karve\npress Jump\nwait 0.4\nup Forward\n"
                + "wait 10\nlook Karve\npress E\nwait 1\npress Forward\npress Forward\nwait 40\n");
            try
            {
                // The client starts later, walks the same path, and takes a screen before and
                // after flying with B pressed twice, 20 s apart.
                string output = Client(clientRoot, port, "wait 6\n" + ToTheSea + "press Jump\nwait 0.4\nup Forward\nwait 12\nlook Karve\nshow\n"
                    + "press B\nwait 20\npress B\nwait 4\nlook Karve\nshow\n");
                string[] s = Play.Screens(output);
                Assert.Contains("flight ended: Voluntary", output);
                Assert.DoesNotContain("body put back aboard", output);
                float[] before = Play.Vec(s[0], "player"), ship = Play.Vec(s[0], "in view: Karve");
                float[] after = Play.Vec(s[1], "player"), shipAfter = Play.Vec(s[1], "in view: Karve");
                Assert.True(shipAfter[2] - ship[2] > 50f, "the ship did not sail:\n" + s[1]);
                Assert.InRange(after[1], 2f, 2.4f);
                // Compares the player's horizontal offset from the ship before and after the
                // flight; for example, player z 10 and ship z 8 before, then ship z 70 and player
                // z 72 after, gives 0 m apart.
                float apart = MathF.Sqrt(MathF.Pow(after[0] - shipAfter[0] - before[0] + ship[0], 2) + MathF.Pow(after[2] - shipAfter[2] - before[2] + ship[2], 2));
                Assert.True(apart < 1f, s[0] + s[1]);
            }
            finally
            {
                if (!server.HasExited) server.Kill();
            }
        }
    }
}
