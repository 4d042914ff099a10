/*
 * Drives the module loader through text commands to ControlServer.ControlServer.Execute and checks
 * the replies ("loaded" or "load failed"), the lines in mLog, and static fields that the module
 * classes of this assembly set. The constructor calls Reset, so every test starts with no module
 * loaded and an empty log. ServerApiTests reuses Reset, Load and Log. All of this state is static,
 * which is why the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace ControlServerModuleLoader.Tests
{
    /// <summary>
    /// The loader's jobs, through its exports as the stand-in server calls them.
    /// </summary>
    public class LoaderTests
    {
        /// <summary>
        /// Load and unload commands name this path together with a type's full name, because the
        /// test module classes live in this assembly.
        /// </summary>
        private static readonly String mPath = typeof(ApiModule).Assembly.Location;

        public LoaderTests()
        {
            // xUnit builds a new instance for each test, so each test begins from a reset server.
            Reset();
        }

        /// <summary>
        /// Unloads every module and starts the stand-in anew with an empty log.
        /// </summary>
        internal static void Reset()
        {
            // This runs the Shutdown of any module left loaded by an earlier test before the
            // server starts anew.
            ControlServer.ControlServer.Execute("unloadall");
            // The second argument is what IsVn8800Device answers, as Vn8800OnlyWhenStartedSo
            // shows. Starting with false makes every test begin from false.
            ControlServer.ControlServer.Start("apps.txt", false);
            // The loader runs Main on a thread of its own, so lines may be added from other
            // threads. The list is therefore cleared and read only under its lock.
            lock (ControlServer.ControlServer.mLog)
            {
                ControlServer.ControlServer.mLog.Clear();
            }
        }

        [Fact]
        public void LoadRunsMainOnItsOwnThreadWithTheBridge()
        {
            // ApiModule's constructor takes the api, so it receives the bridge before Main runs.
            // Main records its own thread id, which must differ from this test's.
            Assert.Equal("loaded", Load(typeof(ApiModule)));
            Assert.NotNull(ApiModule.mApi);
            Assert.NotEqual(Environment.CurrentManagedThreadId, ApiModule.mMainThread);
            Assert.Contains("INFO ControlServerModuleLoader: loading module " + mPath + ", type " + typeof(ApiModule).FullName, Log());
            Assert.Contains("INFO ControlServerModuleLoader: module function " + typeof(ApiModule).FullName + ".Main returned", Log());
        }

        [Fact]
        public void LoadAnswersFalseAndLogsWhy()
        {
            // Every failure gives the same reply, so only the log tells which step failed. The
            // steps are checked in order: the file, the type, the Main method, then a constructor.
            Assert.Equal("load failed", ControlServer.ControlServer.Execute("load /nonexistent/Missing.dll Missing"));
            Assert.Contains("FileNotFoundException", Log());
            Assert.Equal("load failed", ControlServer.ControlServer.Execute("load " + mPath + " NoSuchType"));
            Assert.Contains("getting type NoSuchType failed", Log());
            Assert.Equal("load failed", Load(typeof(NoMainModule)));
            Assert.Contains("getting method 'Main' failed", Log());
            // NoConstructorModule has a Main but only an int constructor. The other cases show
            // that a constructor taking the api is accepted, and so is the implicit parameterless
            // one.
            Assert.Equal("load failed", Load(typeof(NoConstructorModule)));
            Assert.Contains("no suitable constructor for $" + typeof(NoConstructorModule).FullName + " found", Log());
        }

        [Fact]
        public void UnloadRunsShutdownOnce()
        {
            Load(typeof(ApiModule));
            // mShutdowns is static and outlives earlier tests, so the check compares against its
            // value before the unloads.
            int shutdowns = ApiModule.mShutdowns;
            ControlServer.ControlServer.Execute("unload " + mPath + " " + typeof(ApiModule).FullName);
            // The second unload must find nothing left to shut down, so the count grows by one
            // only.
            ControlServer.ControlServer.Execute("unload " + mPath + " " + typeof(ApiModule).FullName);
            Assert.Equal(shutdowns + 1, ApiModule.mShutdowns);
        }

        [Fact]
        public void UnloadAllRunsEveryShutdownAndLogsTheOneThatThrows()
        {
            // Whatever order unloadall uses, the exception from one Shutdown must not stop the
            // other Shutdown. The exception's message must also reach the log.
            Load(typeof(ThrowingShutdownModule));
            Load(typeof(ApiModule));
            int shutdowns = ApiModule.mShutdowns;
            ControlServer.ControlServer.Execute("unloadall");
            Assert.Equal(shutdowns + 1, ApiModule.mShutdowns);
            Assert.Contains("ERROR ControlServerModuleLoader: Exception in module function " + typeof(ThrowingShutdownModule).FullName + ".Shutdown:", Log());
            Assert.Contains("shutdown failed", Log());
        }

        [Fact]
        public void DependencyResolvesFromAModulesFolder()
        {
            // A fresh folder that holds only the two emitted assemblies, away from this assembly's
            // own folder.
            String folder = Directory.CreateTempSubdirectory().FullName;
            Emit(folder, "LoaderTestModule");
            Emit(folder, "LoaderTestDependency");
            // Once a module is loaded from the folder, the later Assembly.Load of
            // LoaderTestDependency can be resolved there. The Location check proves the file came
            // from that folder.
            Assert.Equal("loaded", ControlServer.ControlServer.Execute("load " + Path.Combine(folder, "LoaderTestModule.dll") + " LoaderTestModule"));
            Assert.Equal("loaded", Load(typeof(DependentModule)));
            Assert.Equal(Path.Combine(folder, "LoaderTestDependency.dll"), DependentModule.mDependency.Location);
        }

        [Fact]
        public void ServerQuestionsReachTheModulesHandlers()
        {
            Load(typeof(ApiModule));
            // ApiModule's Main subscribed the handlers, so the server's question reaches them:
            // 4242 for sleeper and 0 for any other app.
            Assert.Equal("4242", ControlServer.ControlServer.Execute("port sleeper"));
            Assert.Equal("0", ControlServer.ControlServer.Execute("port unknown"));
            Assert.Equal("true", ControlServer.ControlServer.Execute("adapter eth0"));
            Assert.Equal("false", ControlServer.ControlServer.Execute("adapter wlan0"));
        }

        /// <summary>
        /// Returns the server's reply to loading the given type from this assembly.
        /// </summary>
        internal static String Load(Type module)
        {
            return ControlServer.ControlServer.Execute("load " + mPath + " " + module.FullName);
        }

        /// <summary>
        /// Joining the lines with newlines lets Assert.Contains match a whole line or part of one.
        /// </summary>
        internal static String Log()
        {
            lock (ControlServer.ControlServer.mLog)
            {
                return String.Join("\n", ControlServer.ControlServer.mLog);
            }
        }

        /// <summary>
        /// Writes an assembly with a public type of the same name that has a static, empty Main.
        /// </summary>
        private static void Emit(String folder, String name)
        {
            // The type and its module take the assembly's name, which the load command and
            // Assembly.Load then use.
            PersistedAssemblyBuilder assembly = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(Object).Assembly);
            TypeBuilder type = assembly.DefineDynamicModule(name).DefineType(name, TypeAttributes.Public);
            // A body of a single ret is enough for the loader to find and call a static Main.
            type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static).GetILGenerator().Emit(OpCodes.Ret);
            type.CreateType();
            assembly.Save(Path.Combine(folder, name + ".dll"));
        }
    }
}
