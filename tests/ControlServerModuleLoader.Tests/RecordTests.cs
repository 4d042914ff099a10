/*
 * Builds native vectors by hand in unmanaged memory and wraps them in the loader's list classes.
 * The test takes the managed records with ToArray, then disposes the list and destroys the source
 * vector before checking any record. Each record must therefore stay readable on its own and be
 * disposable apart from the others.
 */
using System;
using VtpControl.ControlServerModuleLoader;
using Xunit;

namespace ControlServerModuleLoader.Tests
{
    /// <summary>
    /// The native record rules, through the loader's list classes and the native stand-in.
    /// </summary>
    public unsafe class RecordTests
    {
        [Fact]
        public void ApplicationRecordsStayRightAfterTheListAndTheSourceAreGone()
        {
            std.VtpApplicationInfoVector source = new std.VtpApplicationInfoVector();
            // Both records share one block, and End equals Last, so the capacity equals the size.
            source.First = (VtpApplicationInfo*)NativeRuntime.@new(2 * (uint)sizeof(VtpApplicationInfo));
            source.Last = source.End = source.First + 2;
            // Zeroing sets every string's capacity to 0, as WriteString requires a string without
            // heap text, and leaves every other field 0.
            new Span<byte>(source.First, 2 * sizeof(VtpApplicationInfo)).Clear();
            // All strings of the first record fit inline. For example, "short" has 5 narrow chars,
            // so its capacity is max(5, 15) = 15, below 16. The second record's strings go to the
            // heap: the 17-char id gets capacity 17, and the 21-char folder exceeds the wide limit
            // of 8. Together they cover both storage forms.
            WriteApplication(source.First, "short", "C:\\a", "a.exe", "-x", 1, 2, true, false);
            WriteApplication(source.First + 1, "an application id", "C:\\Program Files\\Long", "C:\\Program Files\\Long\\long.exe", "--long command line", 2, 3, false, true);

            VtpApplicationInfoManaged[] apps;
            // The list is disposed before any record is read.
            using (VtpApplicationInfoListManaged list = new VtpApplicationInfoListManaged(&source))
            {
                apps = list.ToArray();
            }
            // The assertions below are made after the source's heap strings and element block are
            // freed.
            NativeRuntime.DestroyApplicationInfoVector(&source);

            Assert.Equal(2, apps.Length);
            // Read gives the fields in this order: id, folder, exec path, command line, mode,
            // partition, exclusive, active. Mode 1 and partition 2 read back as AutostartRunOnce
            // and SystemPartitionUnprotected.
            Assert.Equal(new Object[] { "short", "C:\\a", "a.exe", "-x", VAutostartMode.AutostartRunOnce, VInstallationPartition.SystemPartitionUnprotected, true, false }, Read(apps[0]));
            Assert.Equal(new Object[] { "an application id", "C:\\Program Files\\Long", "C:\\Program Files\\Long\\long.exe", "--long command line", VAutostartMode.AutostartKeepAlive, VInstallationPartition.DataPartitionUnprotected, false, true }, Read(apps[1]));
            // Each record is disposed on its own, after its list is gone.
            apps[0].Dispose();
            apps[1].Dispose();
        }

        [Fact]
        public void ProcessRecordsAreCopiedAndDisposableEachOnItsOwn()
        {
            std.VAppProcessInformationVector source = new std.VAppProcessInformationVector();
            source.First = (VAppProcessInformation*)NativeRuntime.@new(2 * (uint)sizeof(VAppProcessInformation));
            source.Last = source.End = source.First + 2;
            // Only the first record's running byte at offset 0 is set, so the zeroed second record
            // is not running. Process ids are written as ints at offset 264.
            new Span<byte>(source.First, 2 * sizeof(VAppProcessInformation)).Clear();
            *(byte*)source.First = 1;
            *(int*)((byte*)source.First + 264) = 4711;
            *(int*)((byte*)(source.First + 1) + 264) = 815;

            VAppProcessInformationManaged[] processes;
            using (VtpApplicationProcessInfoListManaged list = new VtpApplicationProcessInfoListManaged(&source))
            {
                processes = list.ToArray();
            }
            NativeRuntime.DestroyProcessInformationVector(&source);

            Assert.Equal(2, processes.Length);
            Assert.Equal(4711u, processes[0].ProcessId);
            Assert.True(processes[0].IsRunning);
            // The first record is disposed before the second is read, so the second must not
            // depend on it.
            processes[0].Dispose();
            Assert.Equal(815u, processes[1].ProcessId);
            Assert.False(processes[1].IsRunning);
            processes[1].Dispose();
        }

        /// <summary>
        /// Fills a zeroed record at the VtpApplicationInfo offsets. The arguments come as execPath
        /// then cmdLine, but the record holds cmdLine at 124 before execPath at 152.
        /// </summary>
        private static void WriteApplication(VtpApplicationInfo* info, String id, String folder, String execPath, String cmdLine, int mode, int partition, bool exclusive, bool active)
        {
            NativeRuntime.WriteString(info, id, false);
            NativeRuntime.WriteString((byte*)info + 48, folder, true);
            NativeRuntime.WriteString((byte*)info + 124, cmdLine, true);
            NativeRuntime.WriteString((byte*)info + 152, execPath, true);
            *(int*)((byte*)info + 96) = partition;
            *(int*)((byte*)info + 116) = mode;
            *((byte*)info + 120) = exclusive ? (byte)1 : (byte)0;
            *((byte*)info + 121) = active ? (byte)1 : (byte)0;
        }

        internal static Object[] Read(VtpApplicationInfoManaged app)
        {
            // Packs the fields into one array, so a whole record is compared in a single
            // Assert.Equal.
            return new Object[] { app.ApplicationId, app.InstallationFolder, app.ExecPath, app.AutostartCmdLine, app.AutoStartMode, app.Partition, app.Exclusive, app.Active };
        }
    }
}
