using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreRoomWarnings;

/// <summary>The stock of one product in one store room.</summary>
public class StoreRoomWarning : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid RoomId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    /// <summary>How many are in the room now.</summary>
    public decimal CurrentNum { get; set; }

    protected StoreRoomWarning() { }

    public StoreRoomWarning(Guid id) : base(id) { }

    /// <summary>How many are promised to request forms not yet issued.</summary>
    public decimal LockNum { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal MinLimit { get; set; }
}
