using System;
using VtpControl.ControlServerModuleLoader;

namespace ExampleModule
{
    /// <summary>
    /// \brief An example module: logs what the server runs and answers the server's questions.
    /// </summary>
    public class ExampleModule
    {
        private IVtpCsServerApi mApi;

        /// <summary>
        /// Ids of the installed applications, in the server's order.
        /// </summary>
        private String[] mApplicationIds = new String[0];

        public ExampleModule(IVtpCsServerApi api)
        {
            mApi = api;
        }

        public void Main()
        {
            uint major, minor, build, patchlevel;
            mApi.GetServerVersion(out major, out minor, out build, out patchlevel);
            mApi.LogInfoMessage("ExampleModule", "server version {0}.{1}.{2}.{3}", major, minor, build, patchlevel);
            VtpApplicationInfoManaged[] applications;
            mApi.GetListOfInstalledApplications(out applications);
            mApplicationIds = new String[applications.Length];
            for (int i = 0; i < applications.Length; i++)
            {
                mApplicationIds[i] = applications[i].ApplicationId;
                mApi.LogInfoMessage("ExampleModule", "installed {0}: {1} in {2}", applications[i].ApplicationId, applications[i].ExecPath, applications[i].InstallationFolder);
                applications[i].Dispose();
            }
            mApi.GetPortForApp += GetPortForApp;
            mApi.IsValidNetAdapter += IsValidNetAdapter;
        }

        public void Shutdown()
        {
            mApi.LogInfoMessage("ExampleModule", "stopping");
        }

        /// <summary>
        /// 50000 plus the application's index in the installed list, 0 for an unknown one.
        /// </summary>
        private UInt16 GetPortForApp(String app)
        {
            int index = Array.IndexOf(mApplicationIds, app);
            return index < 0 ? (UInt16)0 : (UInt16)(50000 + index);
        }

        private bool IsValidNetAdapter(String adapterGuid)
        {
            Guid guid;
            return Guid.TryParse(adapterGuid, out guid);
        }
    }
}
