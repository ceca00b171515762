/*
 * Runs the runtime manager back end end-to-end through RuntimeManagerFixture. The tests cover
 * reading processes and profile from the ini, refusing a start with no project, stopping, starting
 * and restarting one process, and shutting down and restarting all. They also cover restarting a
 * killed process, following a process that reports in under another id, and passing a deployment
 * notice to the UI. Extra connections opened with Connect under other process strings send
 * messages as those clients would. All waits go through the fixture's 30-second polls.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Torleren.PelnoVik.InterProcessComms;
using Torleren.PelnoVik.RuntimeManager;
using Xunit;

namespace RuntimeManager.Tests
{
    /// <summary>
    /// Tests in this collection run one at a time, so only one back end uses the runtime manager
    /// pipe at once.
    /// </summary>
    [Collection("RuntimeManagerPipe")]
    public class RuntimeManagerTests
    {
        [Fact]
        public void ConfigurationReadsProcessesAndProfileFromIni()
        {
            // The extra lines repeat the [RuntimeManager] section to add Profile=Default. The
            // profile table and Default.ini are copied from the UI project's samples into the
            // project folder before the configuration is read.
            using (var fixture = new RuntimeManagerFixture("[RuntimeManager]\nProfile=Default"))
            {
                File.Copy(Path.Combine(SamplesFolder, "Project", "_profile.dbf"), Path.Combine(fixture.Folder, "Project", "_profile.dbf"));
                File.Copy(Path.Combine(SamplesFolder, "Project", "Default.ini"), Path.Combine(fixture.Folder, "Project", "Default.ini"));
                using (var configuration = fixture.NewConfiguration("Test"))
                {
                    Assert.Equal(StartResult.Success, configuration.Error);
                    Assert.Equal("Default", configuration.ProfileName);
                    // The profile name appears, quoted, in the command-line arguments.
                    Assert.Contains("-p:\"Default\"", configuration.TorlerenCommandLineArgs);
                    Assert.Equal(TimeSpan.FromSeconds(10), configuration.AutoRestartTrigger);
                    // One comma-joined list of component types per process detail; three are
                    // expected, and one of them must include ReportServer.
                    var components = configuration.ProcessDetails.Select(p => string.Join(",", p.Components.Select(c => c.Type))).ToArray();
                    Assert.Equal(3, components.Length);
                    Assert.Contains(TorlerenComponentEnum.ReportServer.ToString(), components);
                }
            }
        }

        [Fact]
        public void StartWithNoProjectConfiguredIsRefused()
        {
            using (var fixture = new RuntimeManagerFixture())
            {
                // Renaming RUN= to LASTRUN= leaves the ini with no project path. The back end is
                // never started, and BeginStartCRM refuses at once.
                File.WriteAllText(fixture.IniPath, File.ReadAllText(fixture.IniPath).Replace("RUN=", "LASTRUN="));
                using (var configuration = fixture.NewConfiguration("Test"))
                {
                    var proxy = new TestProxy("RuntimeManagerUI", configuration, Torleren.Platform.Tasks.TaskManager.Default);
                    Assert.Equal(StartResult.NoProjectSelected, proxy.BeginStartCRM(true, true, false, r => { }));
                }
            }
        }

        [Fact]
        public void ProcessIsStartedStoppedAndRestartedThroughTheBackEnd()
        {
            // A 1-second AutoRestartTrigger; the 1.5 s sleep below lets the processes run past it
            // before the stop.
            using (var fixture = new RuntimeManagerFixture(autoRestartTrigger: 1))
            {
                fixture.Start();
                var running = fixture.WaitForAll(InstanceStateEnum.Running);
                string client = running.First(p => p.ProcessToString.EndsWith("Client1")).ProcessToString;
                Thread.Sleep(1500);

                // A stop asked for is no abnormal exit: the process stays stopped past AutoRestartTrigger.
                fixture.Ui.Stop(client);
                RuntimeManagerFixture.WaitFor(() => fixture.Ui.Processes[client].State == InstanceStateEnum.Stopped);
                Thread.Sleep(1000);
                Assert.Equal(InstanceStateEnum.Stopped, fixture.Ui.Processes[client].State);

                // Exception is only an initial value: the wait ends when the EndStart callback
                // stores Success, and any other result times out.
                StartResult started = StartResult.Exception;
                fixture.Ui.BeginStart(client, r => started = fixture.Ui.EndStart(r));
                RuntimeManagerFixture.WaitFor(() => started == StartResult.Success);
                // The new process id is kept so the restart can be detected by a change of id.
                int pid = fixture.WaitForAll(InstanceStateEnum.Running).First(p => p.ProcessToString == client).ProcessId;

                fixture.Ui.BeginRestart(client, r => { });
                // A different ProcessId shows the process was replaced; WaitForAll then waits
                // until both processes are Running again.
                RuntimeManagerFixture.WaitFor(() => fixture.Ui.Processes[client].ProcessId != pid);
                fixture.WaitForAll(InstanceStateEnum.Running);
            }
        }

        [Fact]
        public void ShutdownAllRestartAllAndStartAll()
        {
            using (var fixture = new RuntimeManagerFixture())
            {
                fixture.Start();
                var before = fixture.WaitForAll(InstanceStateEnum.Running).Select(p => p.ProcessId).ToArray();

                // The restart is complete once no listed process has any of the earlier ids and
                // all are Running again.
                Assert.Equal(StartResult.Success, fixture.Ui.StartShutdown(ShutdownModes.ShutdownAndRestartClient));
                RuntimeManagerFixture.WaitFor(() => fixture.Ui.Processes.Values.All(p => !before.Contains(p.ProcessId)));
                fixture.WaitForAll(InstanceStateEnum.Running);

                // ShutdownClient stops both processes and then the manager itself. BeginStartCRM
                // afterwards starts them again, and its callback must report Success.
                Assert.Equal(StartResult.Success, fixture.Ui.StartShutdown(ShutdownModes.ShutdownClient));
                fixture.WaitForAll(InstanceStateEnum.Stopped);
                RuntimeManagerFixture.WaitFor(() => fixture.Ui.ManagerState == InstanceStateEnum.Stopped);

                StartResult started = StartResult.Exception;
                Assert.Equal(StartResult.Success, fixture.Ui.BeginStartCRM(true, true, false, r => started = fixture.Ui.EndStartCRM(r)));
                fixture.WaitForAll(InstanceStateEnum.Running);
                Assert.Equal(StartResult.Success, started);
            }
        }

        [Fact]
        public void ProcessThatDiesIsRestartedAfterAutoRestartTrigger()
        {
            using (var fixture = new RuntimeManagerFixture(autoRestartTrigger: 1))
            {
                fixture.Start();
                // The first process listed is the one killed; the sleep lets it outlive the
                // 1-second trigger.
                var victim = fixture.WaitForAll(InstanceStateEnum.Running)[0];
                Thread.Sleep(1500);

                // The stand-in runs in demo mode, which is never auto-restarted: the process info is
                // sent again with demo mode off, as a licensed process sends it.
                var licensed = fixture.Connect("LicensedProcessInfo");
                RuntimeManagerFixture.WaitFor(() => licensed.State == Torleren.Platform.Transport.ConnectionState.Connected);
                // The third argument false is what clears InDemoMode, as the wait below confirms.
                licensed.Send(new Torleren.PelnoVik.PlatformMessages.ProcessInfoChangedMessage(
                    new TorlerenProcessInfo(victim.ProcessId, victim.ProcessToString, false)));
                RuntimeManagerFixture.WaitFor(() => !fixture.Ui.Processes[victim.ProcessToString].InDemoMode);

                System.Diagnostics.Process.GetProcessById(victim.ProcessId).Kill();
                // The restart shows as a new ProcessId under the same ProcessToString.
                RuntimeManagerFixture.WaitFor(() => fixture.Ui.Processes[victim.ProcessToString].ProcessId != victim.ProcessId);
                fixture.WaitForAll(InstanceStateEnum.Running);
            }
        }

        [Fact]
        public void ProcessReattachedToAnotherIdKeepsItWhenTheOldProcessExits()
        {
            using (var fixture = new RuntimeManagerFixture())
            {
                fixture.Start();
                var old = fixture.WaitForAll(InstanceStateEnum.Running)[0];
                // A sleep 60 process supplies a live id other than the one the back end started;
                // it is killed in finally.
                using (var other = System.Diagnostics.Process.Start("sleep", "60"))
                {
                    try
                    {
                        // The process reports in under another id, which the back end attaches to.
                        var reporter = fixture.Connect("ReattachedProcessInfo");
                        RuntimeManagerFixture.WaitFor(() => reporter.State == Torleren.Platform.Transport.ConnectionState.Connected);
                        reporter.Send(new Torleren.PelnoVik.PlatformMessages.ProcessInfoChangedMessage(
                            new TorlerenProcessInfo(other.Id, old.ProcessToString, true)));
                        // Waits until the UI's record for the process carries other.Id.
                        RuntimeManagerFixture.WaitFor(() => fixture.Ui.Processes[old.ProcessToString].ProcessId == other.Id);

                        // The exit of the process attached before leaves the new attachment alone.
                        var oldProcess = System.Diagnostics.Process.GetProcessById(old.ProcessId);
                        // WaitForExit and the 2-second pause give the back end time to see the
                        // exit before the test checks that the attachment to other.Id is
                        // unchanged.
                        oldProcess.Kill();
                        oldProcess.WaitForExit();
                        Thread.Sleep(2000);
                        Assert.Equal(other.Id, fixture.Ui.Processes[old.ProcessToString].ProcessId);
                        reporter.Cleanup();
                    }
                    finally
                    {
                        other.Kill();
                    }
                }
            }
        }

        [Fact]
        public void NewDeploymentAnnouncedToBackEndReachesTheUi()
        {
            using (var fixture = new RuntimeManagerFixture())
            {
                string deploy = Path.Combine(fixture.Folder, "Deploy");
                // The deployment tree is Deploy/P/1/P with a compiler summary. The ini gains a
                // DEPLOYMENT section for project P version 1, and a DEPLOY key under [CTEDIT]
                // pointing at the tree.
                Directory.CreateDirectory(Path.Combine(deploy, "P", "1", "P"));
                File.WriteAllText(Path.Combine(deploy, "P", "1", "P", "compilersummary.xml"),
                    "<Summary><Version><Major>8</Major><Minor>40</Minor><Revision>0</Revision><Build>0</Build></Version></Summary>");
                File.AppendAllText(fixture.IniPath, "\n[DEPLOYMENT]\nENABLED=1\nPROJECT=P\nVERSION=1\n");
                File.WriteAllText(fixture.IniPath, File.ReadAllText(fixture.IniPath).Replace("[CTEDIT]", "[CTEDIT]\nDEPLOY=" + deploy));
                fixture.Start();
                fixture.WaitForAll(InstanceStateEnum.Running);
                string announced = null;
                // Subscribed only after everything is Running, so only notices sent afterwards are
                // recorded, as "mode path".
                fixture.Ui.NewDeploymentAvailable += (mode, path) => announced = mode + " " + path;

                var deploymentService = fixture.Connect("DeploymentService");
                RuntimeManagerFixture.WaitFor(() => deploymentService.State == Torleren.Platform.Transport.ConnectionState.Connected);
                // Sent under the DeploymentService process string; Force with path P\2 must reach
                // the UI as "Force P\2".
                deploymentService.Send(new Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessage(
                    Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessageType.NotifyNewDeploymentAvailable, (int)DeployRestartMode.Force, @"P\2"));

                RuntimeManagerFixture.WaitFor(() => announced == @"Force P\2");
                deploymentService.Cleanup();
            }
        }

        /// <summary>
        /// Five levels up from the test output folder, then into the runtime manager UI project's
        /// samples folder.
        /// </summary>
        private static string SamplesFolder =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "Torleren.PelnoVik.RuntimeManager.UI", "samples");
    }
}
