/*
 * Runs the built program through bash and stubs/start with printer-port arguments, then checks its
 * exit code, the monitor files it copied, the spooler.log lines and the registry folders it made.
 * Every test gets a fresh temp folder as its working directory and registry root. Each test also
 * gets two randomly named monitor files, which the constructor writes into SourceFolder and
 * Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AddPort64.Tests
{
    /// <summary>
    /// Runs AddPort64 through stubs/start, each test in a folder of its own that stands for the
    /// system folder, with its own registry and its own monitor files in x32/ beside the program.
    /// </summary>
    public class AddPortTests : IDisposable
    {
        /// <summary>
        /// FindRoot climbs from the test binaries to the first folder holding "stubs".
        /// </summary>
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);
        private static readonly string SourceFolder =
            Path.Combine(Root, "src", "AddPort64", "bin", "Release", "net48", "x32");

        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("addport64-").FullName;
        /// <summary>
        /// Random names keep tests that share SourceFolder from seeing each other's files.
        /// </summary>
        private readonly string dll = Guid.NewGuid().ToString("N") + "mon.dll";
        private readonly string ui = Guid.NewGuid().ToString("N") + "ui.dll";

        public AddPortTests()
        {
            Directory.CreateDirectory(SourceFolder);
            File.WriteAllText(Path.Combine(SourceFolder, dll), "monitor");
            File.WriteAllText(Path.Combine(SourceFolder, ui), "monitor ui");
        }

        public void Dispose()
        {
            // File.Delete does not throw on an absent file, so a test may delete these first.
            File.Delete(Path.Combine(SourceFolder, dll));
            File.Delete(Path.Combine(SourceFolder, ui));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FreshInstallRegistersTheMonitorAndAddsThePort()
        {
            // Arguments are host, port name, monitor name, protocol, port number, queue, monitor
            // file, UI file and language. The log shows underscores becoming spaces and "None"
            // giving an empty queue.
            Assert.Equal(0, Run("127.0.0.1", "IP_127.0.0.1", "Test_Port_Monitor", "0", "9100", "None", dll, ui, "en"));

            Assert.Equal("monitor", File.ReadAllText(Path.Combine(folder, dll)));
            Assert.Equal("monitor ui", File.ReadAllText(Path.Combine(folder, ui)));
            // The spooler restarts before AddMonitor, and the port is added through an XcvMonitor
            // handle that is then closed.
            Assert.Equal(new[]
            {
                "Stop spooler",
                "Start spooler",
                "AddMonitor Test Port Monitor " + dll,
                "OpenPrinter ,XcvMonitor Test Port Monitor",
                "AddPort IP_127.0.0.1 host=127.0.0.1 protocol=0 port=9100 queue=",
                "ClosePrinter",
            }, Log());
            Assert.True(Directory.Exists(Path.Combine(MonitorKey("test port monitor"), "ports", "ip_127.0.0.1")));
        }

        [Fact]
        public void RegisteredMonitorIsNotAddedAgain()
        {
            // An existing monitor key counts as registered, so no AddMonitor appears but the port
            // still goes under it.
            Directory.CreateDirectory(MonitorKey("lpr monitor"));

            Assert.Equal(0, Run("127.0.0.2", "LPR1", "LPR_Monitor", "1", "515", "lp1", dll, ui, "en"));

            Assert.DoesNotContain(Log(), line => line.StartsWith("AddMonitor"));
            Assert.Contains("AddPort LPR1 host=127.0.0.2 protocol=1 port=515 queue=lp1", Log());
            Assert.True(Directory.Exists(Path.Combine(MonitorKey("lpr monitor"), "ports", "lpr1")));
        }

        [Fact]
        public void SamePortTwiceFails()
        {
            string[] args = { "127.0.0.2", "P1", "Test_Monitor", "0", "9100", "None", dll, ui, "en" };

            Assert.Equal(0, Run(args));
            // A second run with the same port name exits 1.
            Assert.Equal(1, Run(args));
        }

        [Fact]
        public void MissingMonitorFileFailsWithTheSpoolerRunning()
        {
            // Without the UI file the run fails after the restart and leaves no monitor key.
            File.Delete(Path.Combine(SourceFolder, ui));

            Assert.Equal(1, Run("127.0.0.2", "P1", "Test_Monitor", "0", "9100", "None", dll, ui, "en"));

            Assert.Equal(new[] { "Stop spooler", "Start spooler" }, Log());
            Assert.False(Directory.Exists(MonitorKey("test monitor")));
        }

        [Fact]
        public void TooFewArgumentsChangeNothing()
        {
            Run("127.0.0.2", "P1", "Test_Monitor");

            Assert.False(File.Exists(Path.Combine(folder, dll)));
            Assert.Empty(Log());
        }

        private int Run(params string[] args)
        {
            var start = new ProcessStartInfo("bash")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(Root, "stubs", "start"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // Points Mono's registry into this test's folder.
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");

            using Process process = Process.Start(start);
            // Stdout is read asynchronously while stderr is drained, so neither pipe fills and
            // blocks the child.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEnd();
            output.Wait();
            process.WaitForExit();
            return process.ExitCode;
        }

        private string[] Log()
        {
            string log = Path.Combine(folder, "spooler.log");
            // With no log, nothing touched the spooler.
            return File.Exists(log) ? File.ReadAllLines(log) : Array.Empty<string>();
        }

        /// <summary>
        /// Registry keys appear as lowercase folders under LocalMachine.
        /// </summary>
        private string MonitorKey(string name) =>
            Path.Combine(folder, "registry", "LocalMachine", "system", "currentcontrolset", "control", "print", "monitors", name);

        /// <summary>
        /// Trimming '/' matters because GetDirectoryName("/r/t/") gives "/r/t", not "/r".
        /// </summary>
        private static string FindRoot(string folder) =>
            Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
    }
}
