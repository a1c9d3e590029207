/*
 * Runs a Node.js server script as a supervised child process from a hosted background service and
 * starts it again whenever it exits or fails to launch. On each pass the loop finds the node
 * executable and the script, starts the child with its output redirected and sends every nonblank
 * output line to both the injected logger and a log file. It then waits for the child to exit. If
 * the host's stopping token is cancelled, a registered callback kills the whole process tree, and
 * the tree is killed again after the loop ends. The loop, that callback and the kill routine all
 * share one field that holds the current child.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CYLATOR.WhatsAppService
{
    public class WhatsAppProcessWorker : BackgroundService
    {
        private readonly ILogger<WhatsAppProcessWorker> _logger;
        /// <summary>
        /// Null before the first launch and after a kill; otherwise it holds the latest child,
        /// which may already have exited.
        /// </summary>
        private Process? _nodeProcess;
        private readonly string _logFilePath;
        private readonly object _logLock = new object();

        public WhatsAppProcessWorker(ILogger<WhatsAppProcessWorker> logger)
        {
            _logger = logger;
            
            // Setup simple file logger in the logs folder of the base directory
            string baseDir = AppContext.BaseDirectory;
            string logsDir = Path.Combine(baseDir, "logs");
            // CreateDirectory does nothing if the folder already exists, so starting again does
            // not fail here.
            Directory.CreateDirectory(logsDir);
            _logFilePath = Path.Combine(logsDir, "whatsapp-service.log");
        }

        /// <summary>
        /// Appends one timestamped line; any I/O exception is swallowed, so a problem with the log
        /// file cannot stop the loop or the output handlers.
        /// </summary>
        private void WriteLog(string level, string message)
        {
            try
            {
                string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}";
                // The stdout and stderr handlers run on different threads and share the file.
                lock (_logLock) File.AppendAllText(_logFilePath, logLine);
            }
            catch { }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("CYLATOR WhatsApp Service starting...");
            WriteLog("INFO", "CYLATOR WhatsApp Service starting...");

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var (nodeExe, scriptPath, workingDir) = ResolveNodeAndScript();

                    if (string.IsNullOrWhiteSpace(nodeExe))
                    {
                        string errMsg = "Node.js runtime not found! Please place 'node.exe' in the whatsapp-service folder or install Node.js.";
                        _logger.LogError(errMsg);
                        WriteLog("ERROR", errMsg);
                        // Missing prerequisites are retried after 10 seconds; continue skips the
                        // 3-second restart delay below. Cancelling during this delay throws
                        // OperationCanceledException, and the catch below turns that into a break.
                        await Task.Delay(10000, stoppingToken);
                        continue;
                    }

                    if (!File.Exists(scriptPath))
                    {
                        string errMsg = $"WhatsApp server script not found at {scriptPath}!";
                        _logger.LogError(errMsg);
                        WriteLog("ERROR", errMsg);
                        await Task.Delay(10000, stoppingToken);
                        continue;
                    }

                    // Prepare process parameters
                    string info = $"Launching WhatsApp daemon: {nodeExe} {scriptPath} in {workingDir}";
                    _logger.LogInformation(info);
                    WriteLog("INFO", info);

                    // UseShellExecute must be false for the streams to be redirected and for the
                    // EnvironmentVariables set below to take effect.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = nodeExe,
                        Arguments = $"\"{scriptPath}\"",
                        WorkingDirectory = workingDir,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    };

                    // Complete environment configuration
                    startInfo.EnvironmentVariables["PORT"] = "3100";
                    // These entries are added to the environment the child inherits from this
                    // service process.
                    startInfo.EnvironmentVariables["NODE_ENV"] = "production";

                    // The child that exited on its own is released before the next one starts.
                    _nodeProcess?.Dispose();
                    _nodeProcess = new Process
                    {
                        StartInfo = startInfo,
                        EnableRaisingEvents = true
                    };

                    // Redirect output to our file logs and logger
                    _nodeProcess.OutputDataReceived += (s, e) =>
                    {
                        // Data is null when the stream ends; blank lines are also dropped.
                        if (!string.IsNullOrWhiteSpace(e.Data))
                        {
                            _logger.LogInformation("[Node] {Data}", e.Data);
                            WriteLog("NODE", e.Data);
                        }
                    };

                    _nodeProcess.ErrorDataReceived += (s, e) =>
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data))
                        {
                            _logger.LogWarning("[Node-ERR] {Data}", e.Data);
                            WriteLog("NODE-ERR", e.Data);
                        }
                    };

                    _nodeProcess.Start();
                    // The asynchronous reads can only begin after Start; without them the handlers
                    // would never run.
                    _nodeProcess.BeginOutputReadLine();
                    _nodeProcess.BeginErrorReadLine();

                    WriteLog("INFO", $"WhatsApp Node process started successfully (PID: {_nodeProcess.Id})");

                    // Wait until terminated or cancelled
                    using (stoppingToken.Register(() => KillProcessTree()))
                    {
                        // If the token fires, the registered callback kills the tree and this
                        // await throws OperationCanceledException, which leads to the break below;
                        // a normal exit continues on to log the exit code.
                        await _nodeProcess.WaitForExitAsync(stoppingToken);
                        string exitMsg = $"WhatsApp Node process exited with code {_nodeProcess.ExitCode}";
                        _logger.LogWarning(exitMsg);
                        WriteLog("WARN", exitMsg);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other failures, such as Start throwing because the executable cannot be
                    // found, are logged and then fall through to the restart delay.
                    _logger.LogError(ex, "Unexpected error in WhatsApp service worker.");
                    WriteLog("ERROR", $"Exception: {ex.Message}\n{ex.StackTrace}");
                }

                // Delay before restart if process crashed or exited unexpectedly
                if (!stoppingToken.IsCancellationRequested)
                {
                    WriteLog("INFO", "Restarting WhatsApp daemon in 3 seconds...");
                    // Waits 3 seconds so a child that keeps crashing is not restarted in a tight
                    // loop.
                    try { await Task.Delay(3000, stoppingToken); }
                    catch (OperationCanceledException) { break; }
                }
            }

            // Runs after every break out of the loop, in case the child is still running; if the
            // field is null or the child has exited, nothing is killed.
            KillProcessTree();
            WriteLog("INFO", "CYLATOR WhatsApp Service stopped.");
        }

        /// <summary>
        /// Kills the child and all its descendants, then disposes the process object and clears the
        /// field. A child that has already exited stays in the field and is disposed before the
        /// next launch. Any exception is only logged.
        /// </summary>
        private void KillProcessTree()
        {
            try
            {
                if (_nodeProcess != null && !_nodeProcess.HasExited)
                {
                    WriteLog("INFO", "Stopping WhatsApp Node process tree...");
                    _nodeProcess.Kill(entireProcessTree: true);
                    _nodeProcess.Dispose();
                    _nodeProcess = null;
                }
            }
            catch (Exception ex)
            {
                WriteLog("WARN", $"Failed to terminate WhatsApp process: {ex.Message}");
            }
        }

        /// <summary>
        /// The script comes from whatsapp-service\src\server.js when that file exists; otherwise it
        /// is src\server.js under the base directory, and ExecuteAsync checks that this file
        /// exists. Node is looked up separately: first whatsapp-service\node.exe, then
        /// base\node.exe. Example: if the base directory holds only node.exe and src\server.js, the
        /// result is (base\node.exe, base\src\server.js, base).
        /// </summary>
        private (string nodeExe, string scriptPath, string workingDir) ResolveNodeAndScript()
        {
            string baseDir = AppContext.BaseDirectory;

            // Prefer the whatsapp-service subfolder, otherwise look for src\server.js in the base directory
            string whatsappScript = Path.Combine(baseDir, "whatsapp-service", "src", "server.js");
            string localScript = Path.Combine(baseDir, "src", "server.js");
            bool usingWa = File.Exists(whatsappScript);

            string scriptPath = usingWa ? whatsappScript : localScript;
            string workingDir = usingWa ? Path.Combine(baseDir, "whatsapp-service") : baseDir;

            // Auto-discover node.exe in bundle paths
            string localFolderNode = Path.Combine(baseDir, "whatsapp-service", "node.exe");
            string rootFolderNode = Path.Combine(baseDir, "node.exe");

            if (File.Exists(localFolderNode))
            {
                return (localFolderNode, scriptPath, workingDir);
            }

            if (File.Exists(rootFolderNode))
            {
                return (rootFolderNode, scriptPath, workingDir);
            }

            // Fallback to the node executable on the system path
            string globalNode = OperatingSystem.IsWindows() ? "node.exe" : "node";
            return (globalNode, scriptPath, workingDir);
        }
    }
}
