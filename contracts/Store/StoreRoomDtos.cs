using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Store;

/// <summary>Creates a store room, or updates it when <see cref="Id"/> is set.</summary>
public class CreateStoreDto
{
    public Guid? Id { get; set; }
    public string RoomCode { get; set; }
    public string RoomName { get; set; }
    public string RoomPosition { get; set; }
    public string MaxLimit { get; set; }
    public Guid? DepartmentId { get; set; }
    public bool IsUse { get; set; } = true;
    public List<StoreAdminDto> AdminList { get; set; }
}

/// <summary>An administrator of a store room.</summary>
public class StoreAdminDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string AdminName { get; set; }
    public bool IsDefaultAdmin { get; set; }
}

public class StoreRoomDto : EntityDto<Guid>
{
    public string RoomCode { get; set; }
    public string RoomName { get; set; }
    public string RoomPosition { get; set; }
    public string MaxLimit { get; set; }
    public Guid? DepartmentId { get; set; }
    public bool IsUse { get; set; }
    /// <summary>Null when the administrators were not loaded.</summary>
    public List<StoreAdminDto> AdminList { get; set; }
    /// <summary>Filled only by the look-up of one room.</summary>
    public List<StoreAreaDto> Areas { get; set; }
}

/// <summary>The total stock of a store room.</summary>
public class StoreRoomStockDto
{
    public Guid RoomId { get; set; }
    public string RoomName { get; set; }
    public decimal Stock { get; set; }
}
