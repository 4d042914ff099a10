using System;
using System.Reflection;
using VtpControl.ControlServerModuleLoader;

// The stand-in server's state is static: the tests that use it run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ControlServerModuleLoader.Tests
{
    /// <summary>
    /// A module that keeps its api, answers the server's questions and counts its shutdowns.
    /// </summary>
    public class ApiModule
    {
        public static IVtpCsServerApi mApi;
        public static int mMainThread;
        public static int mShutdowns;

        public ApiModule(IVtpCsServerApi api)
        {
            mApi = api;
        }

        public void Main()
        {
            mMainThread = Environment.CurrentManagedThreadId;
            mApi.GetPortForApp += app => app == "sleeper" ? (UInt16)4242 : (UInt16)0;
            mApi.IsValidNetAdapter += adapter => adapter == "eth0";
        }

        public void Shutdown()
        {
            mShutdowns++;
        }
    }

    public class ThrowingShutdownModule
    {
        public void Main()
        {
        }

        public void Shutdown()
        {
            throw new InvalidOperationException("shutdown failed");
        }
    }

    public class NoMainModule
    {
    }

    public class NoConstructorModule
    {
        public NoConstructorModule(int value)
        {
        }

        public void Main()
        {
        }
    }

    /// <summary>
    /// Asks for an assembly by name, which only the folder of a loaded module holds.
    /// </summary>
    public class DependentModule
    {
        public static Assembly mDependency;

        public void Main()
        {
            mDependency = Assembly.Load("LoaderTestDependency");
        }
    }
}
