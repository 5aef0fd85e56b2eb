using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

namespace GitHubBackupManager
{
    internal static class Program
    {
        private const string BUILD_VERSION = "v2.11.61";
        private const int DEFAULT_PORT = 4242;
        private const string APP_TITLE = "GitHub Backup Manager";

        private static void TraceLog(string msg)
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string logDir = Path.Combine(appData, "GitHubBackupManager", "LOGS");
                Directory.CreateDirectory(logDir);
                string logFile = Path.Combine(logDir, "launcher_trace.log");
                File.AppendAllText(logFile, string.Format("[{0}] {1}\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), msg));
            }
            catch { }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                TraceLog("--- Launcher Starting: " + BUILD_VERSION + " ---");
                bool managerMode = false;
                bool stopMode = false;
                bool portableMode = false;

                if (args != null && args.Length > 0)
                {
                    foreach (string argRaw in args)
                    {
                        string arg = argRaw.Trim().ToLowerInvariant();
                        if (arg == "--manager" || arg == "-m" || arg == "--cli" || arg == "/manager")
                        {
                            managerMode = true;
                        }
                        else if (arg == "--stop" || arg == "-stop" || arg == "/stop")
                        {
                            stopMode = true;
                        }
                        else if (arg == "--portable" || arg == "-p" || arg == "/portable")
                        {
                            portableMode = true;
                        }
                    }
                }

                string localBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                string baseDir;

                if (portableMode || File.Exists(Path.Combine(localBaseDir, "server.js")))
                {
                    baseDir = localBaseDir;
                }
                else
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    baseDir = Path.Combine(appData, "GitHubBackupManager", "engine");
                }
                TraceLog("Resolved baseDir: " + baseDir);

                if (stopMode)
                {
                    TraceLog("Stop command requested.");
                    StopRunningServer(baseDir);
                    foreach (int p in CANDIDATE_PORTS)
                    {
                        TryShutdownViaHttp(p);
                    }
                    return;
                }

                TraceLog("Checking payload extraction...");
                bool extractedNew = EnsureEngineExtracted(baseDir);
                TraceLog("EnsureEngineExtracted returned: " + extractedNew);
                if (extractedNew)
                {
                    TraceLog("Fresh payload extracted, shutting down daemons across all candidate ports...");
                    StopRunningServer(baseDir);
                    foreach (int p in CANDIDATE_PORTS)
                    {
                        TryShutdownViaHttp(p);
                    }
                    Thread.Sleep(400);
                }

                if (managerMode)
                {
                    string managerBat = Path.Combine(baseDir, "Manager.bat");
                    if (File.Exists(managerBat))
                    {
                        ProcessStartInfo batPsi = new ProcessStartInfo();
                        batPsi.FileName = "cmd.exe";
                        batPsi.Arguments = "/c \"" + managerBat + "\"";
                        batPsi.WorkingDirectory = baseDir;
                        batPsi.UseShellExecute = true;
                        Process.Start(batPsi);
                        return;
                    }
                }

                string nodeExe = EnsureNodeRuntime(baseDir);
                TraceLog("Resolved nodeExe: " + nodeExe + " (Exists: " + File.Exists(nodeExe) + ")");

                int activePort = FindActiveDaemonPort();
                if (activePort > 0)
                {
                    TraceLog("Port " + activePort + " is healthy, checking version...");
                    if (!IsDaemonVersionMatching(activePort, BUILD_VERSION))
                    {
                        TraceLog("Daemon version mismatch on port " + activePort + ", restarting...");
                        StopRunningServer(baseDir);
                        TryShutdownViaHttp(activePort);
                        Thread.Sleep(400);
                        StartCompanionDaemon(baseDir, nodeExe);
                        activePort = WaitForAnyDaemonHealth(25);
                    }
                }
                else
                {
                    TraceLog("No companion daemon detected on candidate ports, starting...");
                    StartCompanionDaemon(baseDir, nodeExe);
                    activePort = WaitForAnyDaemonHealth(25);
                }

                if (activePort == 0)
                {
                    activePort = DEFAULT_PORT;
                }
                TraceLog("Daemon health verified on port: " + activePort);
                TraceLog("Launching dedicated app window on port " + activePort + "...");
                LaunchDedicatedAppWindow(activePort);
                TraceLog("LaunchDedicatedAppWindow completed.");
            }
            catch (Exception ex)
            {
                TraceLog("FATAL EXCEPTION in Main: " + ex.Message + "\n" + ex.StackTrace);
                try
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string logDir = Path.Combine(appData, "GitHubBackupManager", "LOGS");
                    Directory.CreateDirectory(logDir);
                    string errLog = Path.Combine(logDir, "launcher_crash.log");
                    File.AppendAllText(errLog, string.Format(
                        "[{0}] Fatal Launcher Error: {1}\n{2}\n\n",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        ex.Message,
                        ex.StackTrace));
                }
                catch { }
            }
        }

        private static bool EnsureEngineExtracted(string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            string versionFile = Path.Combine(targetDir, ".version");
            string selfPath = Process.GetCurrentProcess().MainModule.FileName;

            if (File.Exists(versionFile) && File.Exists(Path.Combine(targetDir, "server.js")))
            {
                try
                {
                    string ver = File.ReadAllText(versionFile).Trim().Trim(new char[] { '\uFEFF', ' ', '\r', '\n' });
                    DateTime selfTime = File.GetLastWriteTimeUtc(selfPath);
                    DateTime verTime = File.GetLastWriteTimeUtc(versionFile);
                    if (ver == BUILD_VERSION && selfTime <= verTime)
                    {
                        return false;
                    }
                }
                catch { }
            }

            StopRunningServer(targetDir);
            TryShutdownViaHttp(DEFAULT_PORT);
            Thread.Sleep(200);

            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream("PayloadArchive"))
            {
                if (stream == null)
                {
                    if (File.Exists(Path.Combine(targetDir, "server.js")))
                    {
                        return false;
                    }
                    throw new FileNotFoundException("Embedded payload archive not found in executable.");
                }

                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string outPath = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(outPath);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                            try
                            {
                                entry.ExtractToFile(outPath, true);
                            }
                            catch (IOException)
                            {
                                // Files locked by a running process are skipped
                            }
                        }
                    }
                }
            }

            try { File.WriteAllText(versionFile, BUILD_VERSION, Encoding.UTF8); } catch { }
            return true;
        }

        private static string EnsureNodeRuntime(string baseDir)
        {
            string localNode = Path.Combine(baseDir, "node.exe");
            if (File.Exists(localNode)) return localNode;

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string privateNode = Path.Combine(appData, "GitHubBackupManager", "nodejs", "node.exe");
            if (File.Exists(privateNode)) return privateNode;

            string programFilesW6432 = Environment.GetEnvironmentVariable("ProgramW6432");
            if (!string.IsNullOrEmpty(programFilesW6432))
            {
                string standardW6432 = Path.Combine(programFilesW6432, "nodejs", "node.exe");
                if (File.Exists(standardW6432)) return standardW6432;
            }

            if (File.Exists("C:\\Program Files\\nodejs\\node.exe")) return "C:\\Program Files\\nodejs\\node.exe";
            if (File.Exists("C:\\Program Files (x86)\\nodejs\\node.exe")) return "C:\\Program Files (x86)\\nodejs\\node.exe";

            string userNode = Path.Combine(appData, "Programs", "node", "node.exe");
            if (File.Exists(userNode)) return userNode;

            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string nvmNode = Path.Combine(roamingAppData, "nvm", "current", "node.exe");
            if (File.Exists(nvmNode)) return nvmNode;

            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pfNode = Path.Combine(pf, "nodejs", "node.exe");
            if (File.Exists(pfNode)) return pfNode;

            string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string pfx86Node = Path.Combine(pfx86, "nodejs", "node.exe");
            if (File.Exists(pfx86Node)) return pfx86Node;

            string pathVar = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathVar))
            {
                string[] parts = pathVar.Split(';');
                foreach (string folder in parts)
                {
                    if (string.IsNullOrWhiteSpace(folder)) continue;
                    try
                    {
                        string p = Path.Combine(folder.Trim(), "node.exe");
                        if (File.Exists(p)) return p;
                    }
                    catch { }
                }
            }

            string scriptPath = Path.Combine(baseDir, "engine", "Install-Node.ps1");
            if (File.Exists(scriptPath))
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = "powershell.exe";
                    psi.Arguments = string.Format("-NoProfile -ExecutionPolicy Bypass -File \"{0}\" -Silent", scriptPath);
                    psi.WorkingDirectory = baseDir;
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    Process p = Process.Start(psi);
                    if (p != null)
                    {
                        p.WaitForExit(90000);
                    }
                }
                catch { }

                if (File.Exists(privateNode)) return privateNode;
                if (File.Exists(pfNode)) return pfNode;
            }

            return "node.exe";
        }

        private static void StartCompanionDaemon(string baseDir, string nodeExe)
        {
            string serverJs = Path.Combine(baseDir, "server.js");
            if (!File.Exists(serverJs))
            {
                return;
            }

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = nodeExe;
                psi.Arguments = string.Format("\"{0}\"", serverJs);
                psi.WorkingDirectory = baseDir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                try
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string logDir = Path.Combine(appData, "GitHubBackupManager", "LOGS");
                    Directory.CreateDirectory(logDir);
                    string errLog = Path.Combine(logDir, "launcher_crash.log");
                    File.AppendAllText(errLog, string.Format(
                        "[{0}] StartCompanionDaemon failed with nodeExe='{1}': {2}\n",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        nodeExe,
                        ex.Message));
                }
                catch { }
            }
        }

        private static readonly int[] CANDIDATE_PORTS = new int[] { 4242, 4243, 4244, 4245, 4246 };

        private static bool IsPortOpen(int port, int timeoutMs = 120)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult result = client.BeginConnect("127.0.0.1", port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(timeoutMs);
                    if (!success)
                    {
                        return false;
                    }
                    client.EndConnect(result);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static int FindActiveDaemonPort()
        {
            foreach (int port in CANDIDATE_PORTS)
            {
                if (IsDaemonHealthy(port))
                {
                    return port;
                }
            }
            return 0;
        }

        private static int WaitForAnyDaemonHealth(int maxAttempts = 25)
        {
            for (int i = 0; i < maxAttempts; i++)
            {
                int p = FindActiveDaemonPort();
                if (p > 0) return p;
                Thread.Sleep(200);
            }
            return 0;
        }

        private static bool IsDaemonHealthy(int port)
        {
            if (!IsPortOpen(port, 120)) return false;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
                request.Timeout = 1200;
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool IsDaemonVersionMatching(int port, string expectedVersion)
        {
            if (!IsPortOpen(port, 120)) return false;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
                request.Timeout = 1200;
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK) return false;

                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string body = reader.ReadToEnd();
                        string cleanExpected = expectedVersion.TrimStart('v');
                        return body.Contains("\"version\":\"" + cleanExpected + "\"") ||
                               body.Contains("\"version\": \"" + cleanExpected + "\"") ||
                               body.Contains("\"version\":\"" + expectedVersion + "\"") ||
                               body.Contains("\"version\": \"" + expectedVersion + "\"");
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        private static void TryShutdownViaHttp(int port)
        {
            if (!IsPortOpen(port, 120)) return;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/shutdown");
                request.Timeout = 600;
                request.Method = "POST";
                using (request.GetResponse()) { }
            }
            catch { }

            try
            {
                HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/server/stop");
                request2.Timeout = 600;
                request2.Method = "POST";
                using (request2.GetResponse()) { }
            }
            catch { }
        }

        private static void WaitForDaemonHealth(int port, int maxAttempts)
        {
            int attempts = 0;
            while (!IsDaemonHealthy(port) && attempts < maxAttempts)
            {
                Thread.Sleep(250);
                attempts++;
            }
        }

        private static void KillPortListener(int port)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                psi.Arguments = string.Format(
                    "/c \"for /f \"tokens=5\" %a in ('netstat -aon ^| findstr \":{0} \" ^| findstr \"LISTENING\"') do taskkill /F /PID %a\"",
                    port
                );
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process p = Process.Start(psi);
                if (p != null)
                {
                    p.WaitForExit(1500);
                }
            }
            catch { }
        }

        private static void StopRunningServer(string baseDir)
        {
            string pidFile = Path.Combine(baseDir, ".server.pid");
            if (File.Exists(pidFile))
            {
                try
                {
                    string raw = File.ReadAllText(pidFile);
                    int pidIndex = raw.IndexOf("\"pid\":");
                    if (pidIndex >= 0)
                    {
                        string val = raw.Substring(pidIndex + 6).Split(new char[] { ',', '}' })[0].Trim();
                        int pid;
                        if (int.TryParse(val, out pid))
                        {
                            Process p = Process.GetProcessById(pid);
                            if (p != null && !p.HasExited && p.ProcessName.Equals("node", StringComparison.OrdinalIgnoreCase))
                            {
                                p.Kill();
                            }
                        }
                    }
                }
                catch { }
            }

            try
            {
                string localBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                string localPidFile = Path.Combine(localBaseDir, ".server.pid");
                if (File.Exists(localPidFile) && localPidFile != pidFile)
                {
                    string raw = File.ReadAllText(localPidFile);
                    int pidIndex = raw.IndexOf("\"pid\":");
                    if (pidIndex >= 0)
                    {
                        string val = raw.Substring(pidIndex + 6).Split(new char[] { ',', '}' })[0].Trim();
                        int pid;
                        if (int.TryParse(val, out pid))
                        {
                            Process p = Process.GetProcessById(pid);
                            if (p != null && !p.HasExited && p.ProcessName.Equals("node", StringComparison.OrdinalIgnoreCase))
                            {
                                p.Kill();
                            }
                        }
                    }
                }
            }
            catch { }
        }

        private static void LaunchDedicatedAppWindow(int port)
        {
            string appUrl = string.Format("http://127.0.0.1:{0}/launcher_shell.html", port);
            string browser = FindChromiumBrowser();

            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            int wWidth = workingArea.Width;
            int wHeight = workingArea.Height;
            int wLeft = workingArea.Left;
            int wTop = workingArea.Top;

            int xSize = (int)(wWidth * 0.9);
            int ySize = (int)(wHeight * 0.9);
            int xPos = wLeft + (wWidth - xSize) / 2;
            int yPos = wTop + (wHeight - ySize) / 2;

            bool startMaximized = false;
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string stateFile = Path.Combine(appData, "GitHubBackupManager", "window_state.json");
                if (File.Exists(stateFile))
                {
                    string stateRaw = File.ReadAllText(stateFile);
                    if (stateRaw.Contains("\"maximized\": true") || stateRaw.Contains("\"maximized\":true"))
                    {
                        startMaximized = true;
                    }
                }
            }
            catch { }

            if (!string.IsNullOrEmpty(browser))
            {
                try
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string profileDir = Path.Combine(appData, "GitHubBackupManager", "browser_profile");
                    Directory.CreateDirectory(profileDir);

                    string args;
                    if (startMaximized)
                    {
                        args = string.Format(
                            "--user-data-dir=\"{0}\" --no-first-run --no-default-browser-check --app=\"{1}\" --start-maximized",
                            profileDir,
                            appUrl
                        );
                    }
                    else
                    {
                        args = string.Format(
                            "--user-data-dir=\"{0}\" --no-first-run --no-default-browser-check --app=\"{1}\" --window-size={2},{3} --window-position={4},{5}",
                            profileDir,
                            appUrl,
                            xSize,
                            ySize,
                            xPos,
                            yPos
                        );
                    }

                    TraceLog("Spawning browser app window: " + browser + " args: " + args);
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = browser;
                    psi.Arguments = args;
                    psi.UseShellExecute = true;
                    Process p = Process.Start(psi);
                    TraceLog("Process.Start result: " + (p != null ? "PID " + p.Id : "null"));
                    if (p != null)
                    {
                        return;
                    }
                }
                catch (Exception ex) { TraceLog("Browser app mode spawn error: " + ex.Message); }
            }

            try
            {
                TraceLog("Falling back to Process.Start(appUrl): " + appUrl);
                Process.Start(appUrl);
            }
            catch (Exception ex) { TraceLog("Default browser fallback error: " + ex.Message); }
        }

        private static string FindChromiumBrowser()
        {
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string[] paths = new string[] {
                Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(localAppData, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(localAppData, @"Google\Chrome\Application\chrome.exe")
            };

            foreach (string p in paths)
            {
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
            }
            return null;
        }
    }
}
