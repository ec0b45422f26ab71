using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreRooms;

/// <summary>A store room of the warehouse.</summary>
public class StoreRoom : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string RoomCode { get; set; }
    public string RoomName { get; set; }

    protected StoreRoom() { }

    public StoreRoom(Guid id) : base(id) { }
}
