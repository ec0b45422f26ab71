using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreRooms;

/// <summary>A user who administers a store room; one of a room's administrators may be its default one.</summary>
public class StoreRoomAdministrator : CreationAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid StoreRoomId { get; set; }
    public string RoomCode { get; set; }
    public Guid UserId { get; set; }
    public string AdminName { get; set; }
    public bool IsDefaultAdmin { get; set; }

    protected StoreRoomAdministrator() { }

    public StoreRoomAdministrator(Guid id) : base(id) { }
}
