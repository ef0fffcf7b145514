/*
 * Runs a Node status script as a hidden child process, keeps it alive and appends its console
 * output to a size-capped log file, alongside two small helpers for deduplicating keys and
 * debouncing confirmations. A caller builds an AgentSupervisor, calls Start or polls EnsureRunning
 * with a heartbeat flag, and finally disposes it. All process state is guarded by _gate, while log
 * writes use a separate _logGate so the output callbacks, which run on other threads, never need
 * _gate. SeenKeySet and ClickDebouncer keep no clock or lock of their own; the caller supplies the
 * elapsed time and any synchronization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Globalization;

namespace TalbeRa
{
    internal sealed class AgentSupervisor : IDisposable
    {
        /// <summary>
        /// Minimum gap, measured from the last start attempt, before a running-but-stale or dead
        /// process is started again; the first start ignores it.
        /// </summary>
        private const int RestartBackoffMs = 10000;

        private readonly string _nodePath;
        private readonly string _scriptPath;
        private readonly string _statusPath;
        private readonly string _logPath;
        private readonly string _workDir;
        private readonly int _intervalMs;
        private readonly bool _accountEnabled;
        private readonly object _gate;
        private readonly object _logGate;

        private Process _process;
        /// <summary>
        /// Environment.TickCount taken at every start attempt, including failed ones, so a failing
        /// launch is also held back by the backoff.
        /// </summary>
        private int _lastStartTick;
        private bool _everStarted;
        private string _lastError;
        private string _lastArguments;
        private bool _disposed;

        public AgentSupervisor(string nodePath, string scriptPath, string statusPath, string logPath,
            int intervalMs, string workDir, bool accountEnabled)
        {
            _nodePath = nodePath;
            _scriptPath = scriptPath;
            _statusPath = statusPath;
            _logPath = logPath;
            _workDir = workDir;
            _accountEnabled = accountEnabled;
            // Intervals below 250 ms are raised to 250, so 100 becomes 250 and 1000 stays 1000.
            _intervalMs = intervalMs < 250 ? 250 : intervalMs;
            _gate = new object();
            _logGate = new object();
        }

        public string LastArguments
        {
            get
            {
                lock (_gate)
                {
                    return _lastArguments;
                }
            }
        }

        public bool CanRun
        {
            // Read without the lock because both paths are readonly and fixed at construction.
            get { return !String.IsNullOrEmpty(_nodePath) && !String.IsNullOrEmpty(_scriptPath); }
        }

        public string Diagnostic
        {
            get
            {
                // Node is checked before the script, so when both are missing only the node
                // message is returned; null means the process can be started.
                if (String.IsNullOrEmpty(_nodePath))
                {
                    return "未找到 node.exe，状态引擎无法启动";
                }
                if (String.IsNullOrEmpty(_scriptPath))
                {
                    return "未找到 src/status-agent.mjs，状态引擎无法启动";
                }
                return null;
            }
        }

        public string LastError
        {
            get
            {
                lock (_gate)
                {
                    return _lastError;
                }
            }
        }

        public bool IsRunning
        {
            get
            {
                lock (_gate)
                {
                    return IsRunningLocked();
                }
            }
        }

        public void Start()
        {
            lock (_gate)
            {
                if (!CanRun || _disposed)
                {
                    return;
                }
                StartLocked();
            }
        }

        public void EnsureRunning(bool heartbeatStale)
        {
            // Cheap early exit outside the lock; _disposed is checked again inside because Dispose
            // may run in between.
            if (!CanRun || _disposed)
            {
                return;
            }
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                // 进程未运行：首次启动立即执行，重启则受退避保护
                if (!IsRunningLocked())
                {
                    // Without a prior start this launches at once; otherwise it waits until 10000
                    // ms have passed since the last attempt, so a crashing script is relaunched at
                    // most about every ten seconds.
                    if (!_everStarted || TimeUtil.ElapsedMs(_lastStartTick) >= RestartBackoffMs)
                    {
                        StartLocked();
                    }
                    return;
                }
                // 进程在跑但心跳陈旧：回收并重启
                if (heartbeatStale && TimeUtil.ElapsedMs(_lastStartTick) >= RestartBackoffMs)
                {
                    StartLocked();
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                // Set before stopping so that Start and EnsureRunning become no-ops from now on; a
                // second Dispose returns early.
                _disposed = true;
                StopLocked();
            }
        }

        private bool IsRunningLocked()
        {
            try
            {
                // HasExited can throw when the Process object has no running process behind it,
                // which is treated as not running.
                return _process != null && !_process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        private void StartLocked()
        {
            // Any existing process is killed first, so the supervisor holds at most one child at a
            // time.
            StopLocked();
            _everStarted = true;
            _lastStartTick = Environment.TickCount;
            Process p = null;
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = _nodePath;
                string args = BuildArguments();
                // Stored before launching so LastArguments shows the command line even when the
                // start fails.
                _lastArguments = args;
                psi.Arguments = args;
                // Shell execute must be off for stdout and stderr redirection, which
                // BeginOutputReadLine and BeginErrorReadLine require.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.RedirectStandardInput = false;
                // An empty or null work directory falls back to the system temp folder.
                psi.WorkingDirectory = String.IsNullOrEmpty(_workDir) ? Path.GetTempPath() : _workDir;

                p = new Process();
                p.StartInfo = psi;
                p.OutputDataReceived += OnOutputData;
                p.ErrorDataReceived += OnErrorData;
                p.Start();
                _process = p;
                _lastError = null;
                AppendLog("# --- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture) + " 启动状态引擎 pid=" + SafePid(p) + " ---");
                // Each reader is started in its own try so a failure is only logged and the
                // process is kept.
                try
                {
                    p.BeginOutputReadLine();
                }
                catch (Exception ex)
                {
                    AppendLog("# 读取状态引擎 stdout 失败: " + ex.Message);
                }
                try
                {
                    p.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    AppendLog("# 读取状态引擎 stderr 失败: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // The message stays in LastError until the next successful start clears it.
                _lastError = ex.Message;
                if (p != null)
                {
                    try
                    {
                        p.Dispose();
                    }
                    catch
                    {
                    }
                }
                _process = null;
                AppendLog("# 启动状态引擎失败: " + ex.Message);
            }
        }

        private void StopLocked()
        {
            Process p = _process;
            // Cleared first so the supervisor forgets the process even if killing or disposing it
            // fails.
            _process = null;
            if (p == null)
            {
                return;
            }
            // Each teardown step has its own try so one failure never skips the later ones, ending
            // with Dispose.
            try
            {
                if (!p.HasExited)
                {
                    p.Kill();
                }
            }
            catch
            {
            }
            try
            {
                // Waits at most two seconds while still holding _gate; the output callbacks only
                // take _logGate and can keep writing meanwhile.
                p.WaitForExit(2000);
            }
            catch
            {
            }
            try
            {
                p.CancelOutputRead();
            }
            catch
            {
            }
            try
            {
                p.CancelErrorRead();
            }
            catch
            {
            }
            try
            {
                p.Dispose();
            }
            catch
            {
            }
        }

        private string BuildArguments()
        {
            // For script a.mjs, status s.json, interval 1000, log l.txt and account on, this
            // yields "a.mjs" --out "s.json" --interval 1000 --log "l.txt" --account.
            var sb = new StringBuilder();
            sb.Append(Quote(_scriptPath));
            sb.Append(" --out ").Append(Quote(_statusPath));
            sb.Append(" --interval ").Append(_intervalMs.ToString(CultureInfo.InvariantCulture));
            sb.Append(" --log ").Append(Quote(_logPath));
            if (_accountEnabled)
            {
                sb.Append(" --account");
            }
            return sb.ToString();
        }

        private static string Quote(string value)
        {
            if (value == null)
            {
                // A null value becomes an empty quoted argument so the option still has an
                // operand.
                return "\"\"";
            }
            return "\"" + value + "\"";
        }

        private static string SafePid(Process process)
        {
            try
            {
                return process.Id.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return "?";
            }
        }

        private void OnOutputData(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the redirected stream and is not logged.
            if (e == null || e.Data == null)
            {
                return;
            }
            AppendLog(e.Data);
        }

        private void OnErrorData(object sender, DataReceivedEventArgs e)
        {
            if (e == null || e.Data == null)
            {
                return;
            }
            AppendLog(e.Data);
        }

        private void AppendLog(string line)
        {
            lock (_logGate)
            {
                try
                {
                    // The log folder is created on demand so logging works on first use.
                    string dir = Path.GetDirectoryName(_logPath);
                    if (!String.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    // Checked on every write, so the log never grows much past 1 MiB before being
                    // started over.
                    RotateLog();
                    using (var fs = new FileStream(_logPath, FileMode.Append, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete))
                    using (var writer = new StreamWriter(fs, Utf8Bom))
                    {
                        writer.WriteLine(line);
                    }
                }
                catch
                {
                }
            }
        }

        private void RotateLog()
        {
            try
            {
                var info = new FileInfo(_logPath);
                // Over 1 MiB the file is simply deleted rather than renamed, so older output is
                // lost.
                if (info.Exists && info.Length > 1024 * 1024)
                {
                    File.Delete(_logPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Because the stream is opened in append mode, the BOM is written only when the file is
        /// new or empty.
        /// </summary>
        private static readonly UTF8Encoding Utf8Bom = new UTF8Encoding(true);
    }

    /// <summary>
    /// 固定容量的有序去重集合：先进先出淘汰。
    /// </summary>
    internal sealed class SeenKeySet
    {
        private readonly int _capacity;
        private readonly HashSet<string> _set;
        private readonly Queue<string> _order;

        public SeenKeySet(int capacity)
        {
            // A zero or negative capacity falls back to 100.
            _capacity = capacity > 0 ? capacity : 100;
            _set = new HashSet<string>(StringComparer.Ordinal);
            _order = new Queue<string>();
        }

        public bool Contains(string key)
        {
            return !String.IsNullOrEmpty(key) && _set.Contains(key);
        }

        public void Add(string key)
        {
            if (String.IsNullOrEmpty(key))
            {
                return;
            }
            // A key already present is ignored and keeps its original queue position, so eviction
            // is by first insertion, not last use.
            if (!_set.Add(key))
            {
                return;
            }
            _order.Enqueue(key);
            // With capacity 2, adding a, b, c dequeues a and removes it from the set, leaving b
            // and c.
            while (_order.Count > _capacity)
            {
                string evicted = _order.Dequeue();
                _set.Remove(evicted);
            }
        }

        public int Count
        {
            get { return _set.Count; }
        }
    }

    /// <summary>
    /// 点击防抖：两次确认的触发间隔必须 >= debounceMs 才放行。
    /// </summary>
    internal sealed class ClickDebouncer
    {
        private readonly int _debounceMs;
        private bool _hasAccepted;

        public ClickDebouncer(int debounceMs)
        {
            // Negative windows become 0, which accepts every call.
            _debounceMs = debounceMs < 0 ? 0 : debounceMs;
        }

        public bool HasAccepted
        {
            get { return _hasAccepted; }
        }

        public int DebounceMs
        {
            get { return _debounceMs; }
        }

        /// <summary>
        /// 传入自上次被放行的确认以来经过的毫秒数。首次确认总是放行；
        /// 若经过时间小于防抖窗口则拒绝，且不刷新计时起点。
        /// </summary>
        public bool TryAccept(int elapsedSinceLastAcceptedMs)
        {
            // Only an elapsed time from 0 up to just under the window rejects; a negative value,
            // such as one produced by a clock wrap, is accepted. Rejection changes no state.
            if (_hasAccepted && elapsedSinceLastAcceptedMs >= 0 && elapsedSinceLastAcceptedMs < _debounceMs)
            {
                return false;
            }
            _hasAccepted = true;
            return true;
        }

        public void Reset()
        {
            // After a reset the next TryAccept is treated as the first and always passes.
            _hasAccepted = false;
        }
    }
}
