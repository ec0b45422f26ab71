// Stand-in for the outside code generator service (Jalrinix.Coder): the next code for a business name and its
// parameters, counting up per key. The counters live in memory, so they start again at 1 when the process starts.
using System.Collections.Concurrent;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.Coder.Coding.Dtos
{
    public class GetCodeRequestDto
    {
        public string BusinessName { get; set; }
        public List<NameValue> Parameters { get; set; } = new();
    }
}

namespace Jalrinix.Coder.Coding
{
    using Jalrinix.Coder.Coding.Dtos;

    public interface ICodeGeneratorAppService
    {
        /// <summary>The parameters' values joined, then the next number of that key, 4 digits.</summary>
        Task<string> GetNextCodeAsync(GetCodeRequestDto input);
    }

    [ExposeServices(typeof(ICodeGeneratorAppService))]
    public class CountingCodeGeneratorAppService : ICodeGeneratorAppService, ISingletonDependency
    {
        private readonly ConcurrentDictionary<string, int> _counters = new();

        public Task<string> GetNextCodeAsync(GetCodeRequestDto input)
        {
            Check.NotNullOrWhiteSpace(input.BusinessName, nameof(input.BusinessName));
            var prefix = string.Concat((input.Parameters ?? new List<NameValue>()).Select(p => p.Value));
            var next = _counters.AddOrUpdate(input.BusinessName + "|" + prefix, 1, (_, n) => n + 1);
            return Task.FromResult($"{prefix}{next:D4}");
        }
    }
}
