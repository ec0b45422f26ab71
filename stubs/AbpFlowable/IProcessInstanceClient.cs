// Stand-in for the workflow library's (Jalrinix.AbpFlowable) client of the workflow (Flowable) server.
namespace Jalrinix.AbpFlowable
{
    public interface IProcessInstanceClient
    {
        /// <summary>Starts a process instance and gives its id.</summary>
        Task<string> StartAsync(StartProcessInstanceInput input);

        /// <summary>Stops (cancels) a running process instance.</summary>
        Task StopAsync(string processInstanceId, string reason);
    }
}
