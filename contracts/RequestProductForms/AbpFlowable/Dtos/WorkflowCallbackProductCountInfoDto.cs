using System;

namespace Jalrinix.SparePart.RequestProductForms.AbpFlowable.Dtos;

/// <summary>A count the approvers settled for a product of a request form ("ProductCounts" in a workflow callback).</summary>
public class WorkflowCallbackProductCountInfoDto
{
    public Guid ProductId { get; set; }
    public int Count { get; set; }
}
