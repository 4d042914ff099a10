/*
 * Checks each call of the IVtpCsServerApi that a loaded ApiModule receives, against what the
 * server answers after LoaderTests.Reset. The constructor resets the server and loads ApiModule,
 * whose constructor stores the api in a static field, so each test gets a fresh server and the api
 * of a new load. Calls answer 0 on success, and their results come back through out or ref
 * parameters as managed records, strings and numbers.
 */
using System;
using System.Threading;
using VtpControl.ControlServerModuleLoader;
using Xunit;

namespace ControlServerModuleLoader.Tests
{
    /// <summary>
    /// A loaded module's api, through the bridge, against the stand-in server.
    /// </summary>
    public class ServerApiTests
    {
        /// <summary>
        /// Read from ApiModule.mApi, which the module's constructor set during the load.
        /// </summary>
        private readonly IVtpCsServerApi mApi;

        public ServerApiTests()
        {
            LoaderTests.Reset();
            LoaderTests.Load(typeof(ApiModule));
            mApi = ApiModule.mApi;
        }

        [Fact]
        public void ServerVersion()
        {
            uint major, minor, build, patchlevel;
            // The four parts come back through out parameters and are compared as one array.
            mApi.GetServerVersion(out major, out minor, out build, out patchlevel);
            Assert.Equal(new uint[] { 1, 2, 3, 4 }, new uint[] { major, minor, build, patchlevel });
        }

        [Fact]
        public void InstalledApplications()
        {
            VtpApplicationInfoManaged[] apps;
            // The out array holds one managed record per installed application, in the order the
            // server lists them.
            Assert.Equal(0, mApi.GetListOfInstalledApplications(out apps));
            Assert.Equal(2, apps.Length);
            Assert.Equal(new Object[] { "sleeper", "/bin", "sleep", "30", VAutostartMode.AutostartNone, VInstallationPartition.SystemPartitionProtected, false, true }, RecordTests.Read(apps[0]));
            Assert.Equal(new Object[] { "long-running-sleeper", "/usr/share/sleepers", "/usr/bin/sleep", "100 200 300 400 500", VAutostartMode.AutostartKeepAlive, VInstallationPartition.DataPartitionUnprotected, true, false }, RecordTests.Read(apps[1]));
        }

        [Fact]
        public void StartListAndStopExecutables()
        {
            VAppProcessInformationManaged started;
            VAppProcessInformationManaged[] processes;
            // Takes the application id and its command line, and gives the record of the started
            // process.
            Assert.Equal(0, mApi.StartExecutable("sleeper", "30", out started));
            Assert.True(started.IsRunning);
            Assert.Equal(0, mApi.GetProcessInformationList("sleeper", out processes));
            // Assert.Single also proves that sleeper has exactly one process, the one just
            // started.
            Assert.Equal(started.ProcessId, Assert.Single(processes).ProcessId);
            Assert.True(processes[0].IsRunning);
            Assert.Equal(0, mApi.StopAllExecutables("sleeper"));
            mApi.GetProcessInformationList("sleeper", out processes);
            // After StopAllExecutables the process is still listed but no longer running.
            Assert.False(Assert.Single(processes).IsRunning);
            // An unknown application id gives a nonzero result.
            Assert.NotEqual(0, mApi.StartExecutable("unknown", "", out started));
        }

        [Fact]
        public void LogLinesCarryTheirParametersAndTheThreadsClientId()
        {
            Guid clientId = Guid.NewGuid();
            // The client id is set on another thread, so it tags only that thread's lines. The
            // debug line from the test thread carries none.
            Thread client = new Thread(delegate ()
            {
                mApi.SetThreadClientId(clientId);
                // The text is formatted with its arguments, so "{0} of {1}" with 1 and "two"
                // becomes "1 of two".
                mApi.LogWarningMessage("Test", "{0} of {1}", 1, "two");
            });
            client.Start();
            // Join ensures the warning line is logged before the log is read.
            client.Join();
            mApi.LogDebugMessage("Test", "no client");
            Assert.Contains("WARNING " + clientId + " Test: 1 of two", LoaderTests.Log());
            Assert.Contains("DEBUG Test: no client", LoaderTests.Log());
        }

        [Fact]
        public void DeactivateThenActivateIsSeenInTheList()
        {
            VtpApplicationInfoManaged[] apps;
            // Each change shows in the next list call through the Active flag of sleeper, the
            // record at index 0.
            Assert.Equal(0, mApi.DeactivateApplication("sleeper"));
            mApi.GetListOfInstalledApplications(out apps);
            Assert.False(apps[0].Active);
            Assert.Equal(0, mApi.ActivateApplication("sleeper"));
            mApi.GetListOfInstalledApplications(out apps);
            Assert.True(apps[0].Active);
        }

        [Fact]
        public void FullConfigAndFlagsAreLoadedBackAsSaved()
        {
            String config = null;
            uint flags = 0;
            Assert.Equal(0, mApi.SaveRemoteCoreFullConfig("<config name=\"full\" />"));
            Assert.Equal(0, mApi.SaveRemoteCoreFlags(0x81u));
            // The config text comes back as a managed string equal to what was saved, and flags
            // 0x81 come back unchanged.
            Assert.Equal(0, mApi.LoadRemoteCoreFullConfig(ref config));
            Assert.Equal(0, mApi.LoadRemoteCoreFlags(ref flags));
            Assert.Equal("<config name=\"full\" />", config);
            Assert.Equal(0x81u, flags);
        }

        [Fact]
        public void Vn8800OnlyWhenStartedSo()
        {
            Assert.False(mApi.IsVn8800Device());
            // After a restart with true, the same bridge answers true, so the answer is asked of
            // the server on each call.
            ControlServer.ControlServer.Start("apps.txt", true);
            Assert.True(mApi.IsVn8800Device());
        }
    }
}
