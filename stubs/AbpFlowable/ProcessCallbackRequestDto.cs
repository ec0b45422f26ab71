// Stand-in for the workflow library's (Jalrinix.AbpFlowable) callback request: what the workflow server sends to a
// business's callback when its process ends. Only the members the callers read.
namespace Jalrinix.AbpFlowable.Dtos
{
    public class ProcessCallbackRequestDto
    {
        /// <summary>The id of the business record the process was started for.</summary>
        public string BusinessId { get; set; }

        /// <summary>The name of the end event the process reached, e.g. "审批通过" or "审批驳回"; empty means passed.</summary>
        public string EndEventName { get; set; }

        /// <summary>Extra values the process carries back (e.g. "ProductCounts").</summary>
        public Dictionary<string, object> ExtraProperties { get; set; } = new();
    }
}
