// Stand-in for the workflow library's (Jalrinix.AbpFlowable) request to start a process instance.
namespace Jalrinix.AbpFlowable
{
    public class StartProcessInstanceInput
    {
        /// <summary>The business the process serves, e.g. "SparePart.RequestFormAdd"; the server picks the process by it.</summary>
        public string BusinessName { get; set; }

        /// <summary>The id of the business record; the server sends it back in its callback.</summary>
        public string BusinessId { get; set; }

        public string Title { get; set; }

        /// <summary>Who starts the process.</summary>
        public Guid? StarterId { get; set; }

        /// <summary>The organization unit whose managers approve.</summary>
        public Guid? OrganizationUnitId { get; set; }

        /// <summary>Values the process carries (e.g. the requested counts).</summary>
        public Dictionary<string, object> Variables { get; set; } = new();
    }
}
