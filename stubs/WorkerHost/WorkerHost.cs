// Stand-in for the Azure role host (WaWorkerHost.exe): creates the worker role, calls OnStart and,
// when that succeeds, Run. The role's app.config is this program's configuration.
using Microsoft.WindowsAzure.ServiceRuntime;

namespace WorkerHost
{
    static class Program
    {
        static void Main()
        {
            RoleEntryPoint role = new AgentWorker.WorkerRole();
            if (role.OnStart())
                role.Run();
        }
    }
}
