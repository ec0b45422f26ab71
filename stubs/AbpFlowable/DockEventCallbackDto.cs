// Stand-in for the workflow library's (Jalrinix.AbpFlowable) dock event callback: an outside system reports the
// number it gave to an application that was handed over to it. Only the members the callers read.
namespace Jalrinix.AbpFlowable.Dtos
{
    public class DockEventCallbackDto
    {
        /// <summary>The tenant of the application, if any.</summary>
        public Guid? TenantId { get; set; }

        /// <summary>The id of the application (a request form or a purchase application).</summary>
        public Guid ApplayId { get; set; }

        /// <summary>The number the outside system gave it.</summary>
        public string DockNo { get; set; }
    }
}
