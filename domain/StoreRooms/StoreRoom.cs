using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreRooms;

/// <summary>A store room of the warehouse, with the users who administer it.</summary>
public class StoreRoom : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    /// <summary>Unique among the rooms.</summary>
    public string RoomCode { get; set; }
    public string RoomName { get; set; }
    /// <summary>Where the room is.</summary>
    public string RoomPosition { get; set; }
    /// <summary>The room's capacity, as entered.</summary>
    public string MaxLimit { get; set; }
    /// <summary>The organization unit that owns the room.</summary>
    public Guid? DepartmentId { get; set; }
    public bool IsUse { get; set; }
    public List<StoreRoomAdministrator> StoreRoomAdministrators { get; set; } = new();

    protected StoreRoom() { }

    public StoreRoom(Guid id) : base(id) { }
}
