using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Minevio.Tests
{
    /// <summary>
    /// Runs the built programs under Mono in a home folder and registry of their own.
    /// </summary>
    public class Programs : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "minevio-" + Guid.NewGuid().ToString("N"));
        public string Home { get { return Path.Combine(Root, "home"); } }
        public string Target { get { return Path.Combine(Root, "target"); } }

        public Programs()
        {
            Directory.CreateDirectory(Path.Combine(Home, ".config"));
            Directory.CreateDirectory(Path.Combine(Target, "Packages"));
        }

        public string Run(string program, string arguments, string input = "", int exitCode = 0)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                Assert.True(process.ExitCode == exitCode, program + " exited with " + process.ExitCode + ": " + output);
                return output;
            }
        }

        // Mono keeps each registry key in a folder of its own
        public string RegistryKey(string root, string key)
        {
            return Path.Combine(Root, "registry", root, key.ToLowerInvariant().Replace('\\', '/'));
        }

        public string RegistryValues(string root, string key)
        {
            string values = Path.Combine(RegistryKey(root, key), "values.xml");
            return File.Exists(values) ? File.ReadAllText(values) : "";
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
