using System;
using System.Collections.Generic;
using SparePart.Core;

namespace Jalrinix.SparePart.Inventories.Dtos;

/// <summary>One room's statistics request: the room by code, and an optional operation-time range.</summary>
public class GetStoreRoomStatisticsRequestDto
{
    public string StoreRoomCode { get; set; }
    public DateTime? Begin { get; set; }
    public DateTime? End { get; set; }
}

/// <summary>All rooms' statistics request: an optional operation-time range.</summary>
public class GetAllStoreRoomStatisticsRequestDto
{
    public DateTime? Begin { get; set; }
    public DateTime? End { get; set; }
}

/// <summary>In/out quantities and current stock of a room (area code empty) or of one of its areas.</summary>
public class StoreRoomStatisticsDto
{
    public string StoreRoomCode { get; set; }
    public string StoreRoomAreaCode { get; set; }
    /// <summary>The room's capacity (its MaxLimit).</summary>
    public int TotalStock { get; set; }
    public decimal CurrentStock { get; set; }
    public decimal InFormCount { get; set; }
    public decimal OutFormCount { get; set; }
}

/// <summary>Ledger totals per day and per week for the given operate types.</summary>
public class InventoryDayRequestDto
{
    public List<InventoryOperateTypeEnum> OperateTypes { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? ProductCategoryId { get; set; }
    public Guid? RoomId { get; set; }
    public DateTime Begin { get; set; }
    public DateTime End { get; set; }
}

public class InventorySDto
{
    /// <summary>Per operate type, one entry per day of the range.</summary>
    public Dictionary<InventoryOperateTypeEnum, List<InventoryDaySDto>> S1 { get; set; }
    /// <summary>Per operate type, the current week and the week before.</summary>
    public Dictionary<InventoryOperateTypeEnum, List<InventoryWeekSDto>> S2 { get; set; }
}

public class InventoryDaySDto
{
    public InventoryOperateTypeEnum OperateType { get; set; }
    public DateTime Date { get; set; }
    public decimal Count { get; set; }
}

public class InventoryWeekSDto : InventoryDaySDto
{
    public string Remark { get; set; }
}

/// <summary>Monthly room stock from the room-stock worker's snapshots.</summary>
public class StoreRoomStockMonthStatisticsRequestDto
{
    public Guid? RoomId { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
}

public class StoreRoomStockMonthStatisticsDto
{
    public Guid RoomId { get; set; }
    public DateTime Date { get; set; }
    public decimal Stock { get; set; }
}

/// <summary>Daily in/out quantities of a room (or of all rooms).</summary>
public class GetStoreRoomInAndOutStoreStatisticsRequestDto
{
    public Guid? RoomId { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
}

public class StoreRoomInAndOutStoreDto
{
    public string RoomName { get; set; }
    public DateTime Date { get; set; }
    public decimal InStoreNum { get; set; }
    public decimal OutStoreNum { get; set; }
}
