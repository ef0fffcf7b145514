/*
 * Runs the status engine as a real node process under AgentSupervisor and checks it from outside:
 * the status file it writes, its output in agent.log, and its process id, read through reflection.
 * It also checks that Dispose or Shutdown ends that process. Restart behaviour is driven by
 * calling EnsureRunning directly, with the private last-start tick rewound rather than waiting out
 * the backoff. The tray tests build a TrayApp on the sandbox data folder and read its log. One
 * test points TALBERA_PROJECT_DIR at an empty folder so no engine script is found, and restores
 * the variable afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace TalbeRa.Tests
{
    /// <summary>Jobs 1 and 3: the status engine (the stand-in of stubs/status-agent) under supervision.</summary>
    public class AgentSupervisorTests : Sandbox
    {
        /// <summary>
        /// Polls every 50 ms for up to 10 s, then evaluates the condition once more, so a condition
        /// that turns true right at the deadline still passes; callers assert on the result.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>
        /// Reads the private _process field, so this fails with a null reference if no process has
        /// been started yet.
        /// </summary>
        private static int Pid(AgentSupervisor agent)
        {
            return Field<Process>(agent, "_process").Id;
        }

        /// <summary>Makes the last start look more than the 10 s backoff ago.</summary>
        private static void RewindBackoff(AgentSupervisor agent)
        {
            // Sets _lastStartTick to one millisecond past the 10 s backoff; the subtraction wraps
            // like the tick count itself instead of throwing.
            typeof(AgentSupervisor).GetField("_lastStartTick", System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic).SetValue(agent, Environment.TickCount - 10001);
        }

        /// <summary>
        /// GetProcessById throws ArgumentException once the process is gone, and that also counts
        /// as exited.
        /// </summary>
        private static bool Exited(int pid)
        {
            try
            {
                return Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        [Fact]
        public void EngineWritesTheStatusFileAndItsOutputGoesToTheLog()
        {
            string status = Path.Combine(Root, "status.json");
            string log = Path.Combine(Root, "agent.log");
            // The sandbox root is passed as the folder alongside status.json and agent.log, so
            // nothing the engine writes escapes the test folder.
            AgentSupervisor agent = new AgentSupervisor(Paths.FindNodeExe(), Paths.FindAgentScript(), status, log, 250, Root, true);
            agent.Start();
            int pid = Pid(agent);

            // Waits for both the status file and the engine's start line in agent.log, which shows
            // its output is redirected into the log.
            Assert.True(WaitFor(() => File.Exists(status) && File.ReadAllText(log).Contains("status-agent stand-in started")));
            Dictionary<string, object> json = (Dictionary<string, object>)JsonParser.Parse(File.ReadAllText(status));
            StatusSnapshot snapshot = StatusSnapshot.FromJson(json);
            Assert.Equal("idle", snapshot.State);
            // An engine started in the empty sandbox is expected to report its account in the
            // expired-login case.
            Assert.Equal("充值余额：登录已过期", TrayApp.BuildBalanceMenuText(snapshot.Account));
            // generatedAt must be a fresh epoch-ms stamp, within 5 s of the test's clock.
            Assert.True(Math.Abs(TimeUtil.NowEpochMs() - snapshot.GeneratedAt) < 5000);

            // Dispose must end the engine process itself, checked through the saved pid.
            agent.Dispose();
            Assert.True(WaitFor(() => Exited(pid)));
        }

        [Fact]
        public void ExitedOrStaleEngineIsRestartedAfterTheBackoff()
        {
            AgentSupervisor agent = new AgentSupervisor(Paths.FindNodeExe(), Paths.FindAgentScript(),
                Path.Combine(Root, "status.json"), Path.Combine(Root, "agent.log"), 250, Root, false);
            try
            {
                agent.EnsureRunning(false);
                int first = Pid(agent);
                // Passing true while the backoff has not elapsed keeps the same healthy process.
                agent.EnsureRunning(true);
                Assert.Equal(first, Pid(agent));

                // After the process is killed, a restart attempted within the 10 s backoff is
                // refused.
                Process.GetProcessById(first).Kill();
                Assert.True(WaitFor(() => !agent.IsRunning));
                agent.EnsureRunning(false);
                Assert.False(agent.IsRunning);

                // Once the backoff has passed, EnsureRunning(false) starts a new process with a
                // new pid.
                RewindBackoff(agent);
                agent.EnsureRunning(false);
                int second = Pid(agent);
                Assert.NotEqual(first, second);

                // With the backoff passed, EnsureRunning(true) replaces a process that is still
                // running, and the old one must exit.
                RewindBackoff(agent);
                agent.EnsureRunning(true);
                Assert.NotEqual(second, Pid(agent));
                Assert.True(WaitFor(() => Exited(second)));
            }
            finally
            {
                agent.Dispose();
            }
        }

        [Fact]
        public void TrayStartsTheEngineWithoutAccountWhenTheBalanceIsHidden()
        {
            AppConfig config = AppConfig.LoadOrCreate(DataDir);
            config.ShowBalance = false;
            // Options with no arguments, so the tray starts the engine; with ShowBalance false its
            // arguments must not contain --account.
            TrayApp app = new TrayApp(Options.Parse(new string[0]), config, DataDir);
            try
            {
                Assert.Contains("状态引擎已启动", LogText());
                Assert.DoesNotContain("--account", Field<AgentSupervisor>(app, "_agent").LastArguments);
                Assert.True(WaitFor(() => File.Exists(Path.Combine(DataDir, "status.json"))));
                // Invokes the private TickOnce directly, so the tooltip log line reflects the
                // status file right away.
                Call(app, "TickOnce");
                Assert.Contains("托盘提示: 状态：空闲", LogText());
            }
            finally
            {
                app.Shutdown();
            }
            // Shutdown must also drop the supervisor reference.
            Assert.Null(Field<AgentSupervisor>(app, "_agent"));
        }

        [Fact]
        public void MissingEngineIsReportedAndTheTrayRunsOn()
        {
            string saved = Environment.GetEnvironmentVariable("TALBERA_PROJECT_DIR");
            // Other tests share this process environment, so the saved value is restored in
            // finally.
            Environment.SetEnvironmentVariable("TALBERA_PROJECT_DIR", Root);
            try
            {
                TrayApp app = new TrayApp(Options.Parse(new string[0]), AppConfig.LoadOrCreate(DataDir), DataDir);
                app.Shutdown();
                Assert.Contains("状态引擎不可用: 未找到 src/status-agent.mjs，状态引擎无法启动", LogText());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TALBERA_PROJECT_DIR", saved);
            }
            // The node check is tested on its own by passing a null node path.
            Assert.Equal("未找到 node.exe，状态引擎无法启动", new AgentSupervisor(null, "x", "s", "l", 1000, null, false).Diagnostic);
        }
    }
}
