// Stand-in for the workflow (Flowable) server behind the workflow library's client: it records each started or
// stopped process in memory and gives its id. The server's answer is not simulated: a try calls the business's own
// callback over HTTP, as the server would.
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.AbpFlowable
{
    [ExposeServices(typeof(IProcessInstanceClient), typeof(InMemoryProcessInstanceClient))]
    public class InMemoryProcessInstanceClient : IProcessInstanceClient, ISingletonDependency
    {
        private readonly ConcurrentDictionary<string, ProcessInstanceRecord> _instances = new();
        private readonly ILogger<InMemoryProcessInstanceClient> _logger;

        public InMemoryProcessInstanceClient(ILogger<InMemoryProcessInstanceClient> logger) { _logger = logger; }

        /// <summary>Every process started in this process's life, by id.</summary>
        public IReadOnlyDictionary<string, ProcessInstanceRecord> Instances => _instances;

        public Task<string> StartAsync(StartProcessInstanceInput input)
        {
            Check.NotNull(input, nameof(input));
            Check.NotNullOrWhiteSpace(input.BusinessName, nameof(input.BusinessName));
            Check.NotNullOrWhiteSpace(input.BusinessId, nameof(input.BusinessId));
            var id = Guid.NewGuid().ToString("N");
            _instances[id] = new ProcessInstanceRecord { Id = id, Input = input, StartTime = DateTime.Now };
            _logger.LogInformation("Workflow stand-in: started process {Id} for {BusinessName} {BusinessId}", id, input.BusinessName, input.BusinessId);
            return Task.FromResult(id);
        }

        public Task StopAsync(string processInstanceId, string reason)
        {
            if (!_instances.TryGetValue(processInstanceId ?? "", out var instance))
                throw new UserFriendlyException($"流程实例不存在: {processInstanceId}");
            if (!instance.IsRunning)
                throw new UserFriendlyException($"流程实例已结束: {processInstanceId}");
            instance.StopTime = DateTime.Now;
            instance.StopReason = reason;
            _logger.LogInformation("Workflow stand-in: stopped process {Id} ({Reason})", processInstanceId, reason);
            return Task.CompletedTask;
        }
    }
}
