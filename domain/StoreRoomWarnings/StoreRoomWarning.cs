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
    public string ProductCode { get; set; }
    public int? DefaultProductionDay { get; set; }
    public string PackageSpec { get; set; }
    public string Unit { get; set; }
    public string MinUnit { get; set; }

    protected StoreRoomWarning() { }

    public StoreRoomWarning(Guid id) : base(id) { }

    /// <summary>How many are promised to request forms not yet issued.</summary>
    public decimal LockNum { get; set; }
    /// <summary>The warning limits; -1: none.</summary>
    public decimal MaxLimit { get; set; }
    public decimal MinLimit { get; set; }
}
