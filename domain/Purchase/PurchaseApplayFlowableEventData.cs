using System;

namespace Jalrinix.SparePart.Purchase;

/// <summary>A purchase application was submitted and needs its approval process (local event).</summary>
public class PurchaseApplayFlowableEventData
{
    public Guid PurchaseApplayId { get; set; }
    public Guid? TenantId { get; set; }
}
