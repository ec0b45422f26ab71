using System;
using System.Collections.Generic;

namespace Jalrinix.SparePart.RequestProductForms.Dtos;

/// <summary>A move of parts out of one room into another, with what is taken out and what is put in.</summary>
public class CreateMoveRequestFormDto
{
    /// <summary>The requester; the signed-in user when empty.</summary>
    public Guid? RequestUserId { get; set; }
    /// <summary>The room the parts leave.</summary>
    public Guid RoomId { get; set; }
    /// <summary>The room the parts go to.</summary>
    public Guid ToRoomId { get; set; }
    public string Remark { get; set; }
    public List<CreateRequestFormItemDto> Items { get; set; }
    /// <summary>What leaves the room: SKU and count.</summary>
    public List<MoveOutStoreItemDto> OutStoreItems { get; set; }
    /// <summary>What enters the target room: product, shelf, count.</summary>
    public List<MoveInStoreItemDto> InStoreItems { get; set; }
}

public class MoveOutStoreItemDto
{
    public Guid ProductSkuId { get; set; }
    public decimal Num { get; set; }
}

public class MoveInStoreItemDto
{
    public Guid ProductId { get; set; }
    /// <summary>The shelf in the target room.</summary>
    public Guid? RoomAreaId { get; set; }
    public DateTime? ProductionDate { get; set; }
    public decimal Num { get; set; }
}
