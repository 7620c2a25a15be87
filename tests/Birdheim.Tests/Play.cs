using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Birdheim.Tests
{
    // Plays the example as a player would: a fresh game folder, the commands on its input, its screen back.
    public static class Play
    {
        public static string FreshRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "birdheim-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        // A fresh game folder whose settings file holds these lines.
        public static string FreshRoot(string settings)
        {
            string root = FreshRoot();
            File.WriteAllText(SettingsFile(root), settings);
            return root;
        }

        public static string SettingsFile(string root)
        {
            string config = Path.Combine(root, "BepInEx", "config");
            Directory.CreateDirectory(config);
            return Path.Combine(config, "welmedex.birdheim.cfg");
        }

        // The screens `show` printed, in order.
        public static string[] Screens(string output) => output.Split("=== screen at").Skip(1).ToArray();

        // Where a line of the screen puts it: `<label> at (x, y, z)`.
        public static float[] Vec(string screen, string label)
        {
            Match m = Regex.Match(screen, "^" + label + ":? at \\(([-0-9.]+), ([-0-9.]+), ([-0-9.]+)\\)", RegexOptions.Multiline);
            Assert.True(m.Success, label + " line missing in:\n" + screen);
            return Enumerable.Range(1, 3).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        // The example's output for these commands, in this game folder, with these further arguments (--join ...).
        public static string Run(string commands, string root = null, params string[] args)
        {
            root ??= FreshRoot();
            string example = Path.Combine(AppContext.BaseDirectory, "example.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = root,
            };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(example);
            start.ArgumentList.Add("--root");
            start.ArgumentList.Add(root);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(commands.Replace("\r", ""));
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output + error.Result;
        }
    }
}
