/*
 * Stores one room's stock total for one date, with the room name copied in. Only creation is
 * audited, because the base class tracks no modification or deletion.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreRoomStockStatisticEntitys;

/// <summary>A room's total stock on one day, recorded by the store-room stock worker.</summary>
public class StoreRoomStockStatistics : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid RoomId { get; set; }
    public string RoomName { get; set; }
    public DateTime Date { get; set; }
    public decimal Stock { get; set; }

    protected StoreRoomStockStatistics() { }

    /// <summary>
    /// Takes the tenant as an argument rather than from the current tenant, so the caller decides
    /// which tenant the row belongs to.
    /// </summary>
    public StoreRoomStockStatistics(Guid id, Guid roomId, string roomName, DateTime date, decimal stock, Guid? tenantId) : base(id)
    {
        RoomId = roomId;
        RoomName = roomName;
        Date = date;
        Stock = stock;
        TenantId = tenantId;
    }
}
