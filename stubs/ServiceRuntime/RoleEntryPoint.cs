// Stand-in for the Azure SDK's Microsoft.WindowsAzure.ServiceRuntime: only the role's entry point,
// which the host (stubs/WorkerHost) starts.
namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public abstract class RoleEntryPoint
    {
        public virtual bool OnStart()
        {
            return true;
        }

        public virtual void Run()
        {
        }
    }
}
