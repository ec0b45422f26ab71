using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreFroms;

/// <summary>One line of a store form: a product, its room and shelf.</summary>
public class StoreFormItemEntity : FullAuditedEntity<long>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid ProductId { get; set; }
    public Guid RoomId { get; set; }
    /// <summary>The shelf (store room area) of the line, if any.</summary>
    public Guid? ShelfId { get; set; }

    protected StoreFormItemEntity() { }

    public StoreFormItemEntity(long id) : base(id) { }
}
