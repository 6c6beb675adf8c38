/*
 * Runs Host.exe under mono as a child process against a copied subassembly dll, then checks the
 * lines it prints and where and when the proxy dll appears relative to the template. xUnit builds
 * a new instance for each case, so each case gets two fresh temp folders. The constructor fills
 * them and Dispose deletes them. RunHost passes the host the dll path, the namespace-qualified
 * class name and the method names, and the host calls those methods in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // Each case runs the host stand-in under mono as a child process, since the wrapper's static
    // constructor runs once a process. Host.exe and the template stand in one temp folder, the
    // subassembly dll in another.
    public class SubassemblyTests : IDisposable
    {
        /// <summary>
        /// Used both as the dll's file name and, after the Subassembly prefix, as the type name the
        /// host loads, so the two must match.
        /// </summary>
        private const string ClassName = "CH_DE_Stellplatte_RN_mit_Schalenstein_V2020";
        private static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Field initializers run before the constructor body, so both folders exist when the
        /// copies below run.
        /// </summary>
        private readonly string hostDir = CreateTempDir();
        private readonly string dllDir = CreateTempDir();

        public SubassemblyTests()
        {
            File.Copy(Path.Combine(BuildDir, "Host.exe"), Path.Combine(hostDir, "Host.exe"));
            // The template sits beside Host.exe, not beside the dll, which lets the first case
            // tell the two folders apart.
            File.Copy(Path.Combine(BuildDir, "ProxyDllTemplate.tpl"), TemplatePath);
            File.Copy(Path.Combine(BuildDir, ClassName + ".dll"), Path.Combine(dllDir, ClassName + ".dll"));
        }

        public void Dispose()
        {
            Directory.Delete(hostDir, true);
            Directory.Delete(dllDir, true);
        }

        private string TemplatePath => Path.Combine(hostDir, "ProxyDllTemplate.tpl");

        private string ProxyPath => Path.Combine(dllDir, "dd49323d904e4f1c88e748e2c38a9dc5_Proxy.dll");

        private static string CreateTempDir()
        {
            // The "N" format gives 32 hex digits with no hyphens, so concurrent cases never share
            // a folder.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string ExpectedLine(string callName)
        {
            // For "Draw" this yields the class name, ".Draw", then the two fixed tokens, separated
            // by spaces.
            return ClassName + "." + callName + " dd49323d904e4f1c88e748e2c38a9dc5 13.0.613.0";
        }

        // Returns the exit code, and standard output followed by standard error.
        private (int ExitCode, string Output) RunHost(params string[] callNames)
        {
            var startInfo = new ProcessStartInfo("mono")
            {
                Arguments = "\"" + Path.Combine(hostDir, "Host.exe") + "\" \"" + Path.Combine(dllDir, ClassName + ".dll")
                    + "\" Subassembly." + ClassName + " " + string.Join(" ", callNames),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(startInfo))
            {
                // Standard error drains asynchronously while standard output is read, so a child
                // that fills the error pipe cannot stall both processes.
                var standardError = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + standardError.Result;
                // ExitCode throws until the process has exited.
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void AllFourCallsReachTheProxyCompiledBesideTheDll()
        {
            string[] callNames = { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" };

            var run = RunHost(callNames);

            Assert.Equal(0, run.ExitCode);
            // Requires exactly one line per call, in call order, with nothing on standard error.
            Assert.Equal(callNames.Select(ExpectedLine), run.Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.True(File.Exists(ProxyPath));
            Assert.False(File.Exists(Path.Combine(hostDir, Path.GetFileName(ProxyPath))));
        }

        [Fact]
        public void ProxyIsReusedWhenTheTemplateIsOlderAndRebuiltWhenItIsNewer()
        {
            Assert.Equal(0, RunHost("Draw").ExitCode);
            var proxyTime = new DateTime(2020, 1, 1);
            // Pins a known proxy time so the template's time can be set on either side of it.
            File.SetLastWriteTime(ProxyPath, proxyTime);

            File.SetLastWriteTime(TemplatePath, proxyTime.AddDays(-1));
            var reused = RunHost("Draw");
            Assert.Contains(ExpectedLine("Draw"), reused.Output);
            // An unchanged time shows the proxy was loaded, not rewritten.
            Assert.Equal(proxyTime, File.GetLastWriteTime(ProxyPath));

            File.SetLastWriteTime(TemplatePath, proxyTime.AddDays(1));
            var rebuilt = RunHost("Draw");
            Assert.Contains(ExpectedLine("Draw"), rebuilt.Output);
            // A rewritten proxy gets a time later than the template's.
            Assert.True(File.GetLastWriteTime(ProxyPath) > proxyTime.AddDays(1));
        }

        [Fact]
        public void ExistingProxyIsUsedWhenTheTemplateIsGone()
        {
            Assert.Equal(0, RunHost("Draw").ExitCode);
            File.Delete(TemplatePath);

            var run = RunHost("GetLogicalNames", "Draw");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains(ExpectedLine("GetLogicalNames"), run.Output);
            Assert.Contains(ExpectedLine("Draw"), run.Output);
        }

        [Fact]
        public void TemplateThatDoesNotCompileFailsAndLeavesNoProxy()
        {
            File.WriteAllText(TemplatePath, "this is not C#");

            var run = RunHost("Draw");

            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("Failed to compile assembly from source!", run.Output);
            // A failed compile must not leave a partial proxy that a later run would reuse.
            Assert.False(File.Exists(ProxyPath));
        }
    }
}
