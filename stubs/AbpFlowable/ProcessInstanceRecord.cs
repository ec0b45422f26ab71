// Stand-in for the workflow server's process instance, as the stand-in client records it.
namespace Jalrinix.AbpFlowable
{
    public class ProcessInstanceRecord
    {
        public string Id { get; set; }
        public StartProcessInstanceInput Input { get; set; }
        public DateTime StartTime { get; set; }

        /// <summary>Null while running; else when it was stopped.</summary>
        public DateTime? StopTime { get; set; }
        public string StopReason { get; set; }
        public bool IsRunning => StopTime == null;
    }
}
