// Stand-in for the simple workflow callback of the workflow library (JWorkflow): the server calls back with the
// business id and the state the approval ended in ("通过", "驳回", "拒绝"). Only the members the callers read.
namespace Jalrinix.SparePart.WorkFlows
{
    public class WFCallbackDto
    {
        /// <summary>The id of the business record the process was started for.</summary>
        public Guid? BusinessId { get; set; }

        /// <summary>The state the approval ended in.</summary>
        public string State { get; set; }
    }
}
