using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

[assembly: SupportedOSPlatform("linux")]

namespace GitHubBackupManager.Tests
{
    // Runs the built launcher under Mono as a user starts it, with a fresh data folder (Mono's
    // LocalApplicationData is XDG_DATA_HOME) and a recording browser where FindChromiumBrowser looks.
    // The tests of this one class run one at a time: they share ports 4242-4246.
    public class LauncherTests : IDisposable
    {
        private const string Version = "\"version\":\"v2.11.61\"";
        private const string AppUrl = "--app=http://127.0.0.1:4242/launcher_shell.html";
        private static readonly string RepoDir = FindRepoDir();
        private static readonly string ExePath = Path.Combine(RepoDir, "src", "github_desktop", "bin", "Debug", "net48", "GitHubBackupManager.exe");

        private readonly string dataDir;
        private readonly string engineDir;
        private readonly string browserLog;

        public LauncherTests()
        {
            dataDir = Directory.CreateTempSubdirectory("gbm-test-").FullName;
            engineDir = Path.Combine(dataDir, "GitHubBackupManager", "engine");
            browserLog = Path.Combine(dataDir, "browser.log");
            string browserDir = Path.Combine(dataDir, "Google", "Chrome", "Application");
            Directory.CreateDirectory(browserDir);
            // On Linux the backslashes stay part of the name, so this is one empty file directly
            // in dataDir, beside the real script in browserDir.
            File.WriteAllText(Path.Combine(dataDir, @"Google\Chrome\Application\chrome.exe"), "");
            string browser = Path.Combine(browserDir, "chrome.exe");
            // "$*" joins the arguments with spaces, so each browser call becomes one line of the
            // log, and BrowserCalls counts lines.
            File.WriteAllText(browser, string.Format("#!/bin/sh\necho \"$*\" >> \"{0}\"\n", browserLog));
            // The script runs only once it has the execute bit.
            File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public void Dispose()
        {
            // Stopping the daemon frees port 4242 for the next test and has to come before the
            // folder it runs from is deleted.
            Launch(ExePath, "--stop");
            Directory.Delete(dataDir, true);
        }

        [Fact]
        public void StartExtractsTheEngineStartsTheDaemonAndOpensTheWindow()
        {
            Launch(ExePath);

            Assert.Equal("v2.11.61", File.ReadAllText(Path.Combine(engineDir, ".version")));
            Assert.True(File.Exists(Path.Combine(engineDir, "server.js")));
            Assert.Contains(Version, Health(4242));
            string window = BrowserCalls(1)[0];
            // The trailing space shows the URL is a whole argument followed by the window flags.
            Assert.Contains(AppUrl + " ", window);
            Assert.Matches(@"--window-size=\d+,\d+ --window-position=\d+,\d+$", window);
        }

        [Fact]
        public void SecondStartReusesTheDaemonAndOpensTheWindowAgain()
        {
            Launch(ExePath);
            int pid = ReadPid(engineDir);

            Launch(ExePath);

            Assert.Equal(pid, ReadPid(engineDir));
            Assert.False(Process.GetProcessById(pid).HasExited);
            Assert.Contains(AppUrl, BrowserCalls(2)[1]);
        }

        [Fact]
        public void DaemonOfAnotherVersionIsReplaced()
        {
            Launch(ExePath);
            // The launcher's own daemon is stopped so the old server can take port 4242.
            Launch(ExePath, "--stop");
            string oldDir = Directory.CreateDirectory(Path.Combine(dataDir, "old")).FullName;
            File.Copy(Path.Combine(engineDir, "server.js"), Path.Combine(oldDir, "server.js"));
            File.WriteAllText(Path.Combine(oldDir, ".version"), "v2.10.0");
            using (Process old = Process.Start("node", Path.Combine(oldDir, "server.js")))
            {
                // This relies on the copied server reporting the version from the .version file
                // beside it.
                Assert.True(WaitFor(() => (Health(4242) ?? "").Contains("v2.10.0")));

                Launch(ExePath);

                // The launcher itself has to end the old server; waiting up to 10 seconds.
                Assert.True(old.WaitForExit(10000));
            }
            Assert.Contains(Version, Health(4242));
            Assert.False(Process.GetProcessById(ReadPid(engineDir)).HasExited);
        }

        [Fact]
        public void MaximizedWindowStateStartsTheWindowMaximized()
        {
            Directory.CreateDirectory(Path.Combine(dataDir, "GitHubBackupManager"));
            File.WriteAllText(Path.Combine(dataDir, "GitHubBackupManager", "window_state.json"), "{\"maximized\": true}");

            Launch(ExePath);

            string window = BrowserCalls(1)[0];
            Assert.EndsWith(AppUrl + " --start-maximized", window);
        }

        [Fact]
        public void StopEndsTheDaemonAndEndsQuietlyWhenNoneRuns()
        {
            Launch(ExePath);
            Assert.NotNull(Health(4242));

            // An upper-case, slash-prefixed form of the stop option.
            Launch(ExePath, "/STOP");
            Assert.Null(Health(4242));

            using (Process other = Process.Start("sleep", "60"))
            {
                // The pid file names a live process that is not the daemon, and --stop must leave
                // it running.
                File.WriteAllText(Path.Combine(engineDir, ".server.pid"), string.Format("{{\"pid\":{0}}}", other.Id));
                Launch(ExePath, "--stop");
                Assert.False(other.HasExited);
                other.Kill();
            }
            // Stopping with no daemon running must not write a crash log.
            Assert.False(File.Exists(Path.Combine(dataDir, "GitHubBackupManager", "LOGS", "launcher_crash.log")));
        }

        [Fact]
        public void ManagerRunsManagerBatThroughCmd()
        {
            StringBuilder output = Launch(ExePath, "-m");

            Assert.True(WaitFor(() => { lock (output) { return output.ToString().Contains("GitHub Backup Manager manager console started."); } }));
            // Manager mode must not start the daemon.
            Assert.Null(Health(4242));
        }

        [Fact]
        public void PortableWorksInTheExeFolder()
        {
            string portableDir = Directory.CreateDirectory(Path.Combine(dataDir, "portable")).FullName;
            string portableExe = Path.Combine(portableDir, "GitHubBackupManager.exe");
            File.Copy(ExePath, portableExe);

            Launch(portableExe, "-p");

            Assert.Equal("v2.11.61", File.ReadAllText(Path.Combine(portableDir, ".version")));
            // Portable mode must leave the data folder without an engine.
            Assert.False(Directory.Exists(engineDir));
            Assert.False(Process.GetProcessById(ReadPid(portableDir)).HasExited);
            Assert.Contains(Version, Health(4242));
        }

        // Runs the exe under Mono and waits for it; what it and its children print is gathered as it comes.
        // The Process is not disposed: that would close the pipe that children ending after it still write to.
        private StringBuilder Launch(string exe, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono");
            psi.ArgumentList.Add(exe);
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            psi.Environment["XDG_DATA_HOME"] = dataDir;
            // stubs/bin comes first, so its commands are found before the system's.
            psi.Environment["PATH"] = Path.Combine(RepoDir, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.RedirectStandardOutput = true;
            StringBuilder output = new StringBuilder();
            Process p = Process.Start(psi);
            // The handler runs on another thread than the test, so every read and write of output
            // takes the same lock.
            p.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            p.BeginOutputReadLine();
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        private string[] BrowserCalls(int count)
        {
            // The log can still be growing after the launcher has exited, so it is polled until it
            // has enough lines.
            Assert.True(WaitFor(() => File.Exists(browserLog) && File.ReadAllLines(browserLog).Length >= count));
            return File.ReadAllLines(browserLog);
        }

        private static string Health(int port)
        {
            using (HttpClient client = new HttpClient())
            {
                // A short timeout makes an unused port fail fast instead of stalling the test.
                client.Timeout = TimeSpan.FromSeconds(2);
                try
                {
                    // .Result wraps both refused connections and timeouts in AggregateException,
                    // so null means nothing answered on the port.
                    return client.GetStringAsync(string.Format("http://127.0.0.1:{0}/api/health", port)).Result;
                }
                catch (AggregateException)
                {
                    return null;
                }
            }
        }

        private static int ReadPid(string dir)
        {
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, ".server.pid"))))
            {
                return doc.RootElement.GetProperty("pid").GetInt32();
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // 50 tries of 200 ms give about 10 seconds, plus the time the condition itself takes.
            for (int i = 0; i < 50; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(200);
            }
            return false;
        }

        private static string FindRepoDir()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName of "a/b/" is "a/b", so
                // without the trim the walk would not move up.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }
}
