/*
 * Data shapes of store amendments. The read form carries its type, store form, room, batch and
 * operator, and its items record product details with before, bias and after counts. The input
 * names only the form, a remark and a bias for each product. Items starts as an empty list on both
 * sides.
 */
using System;
using System.Collections.Generic;
using SparePart.Core;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.StoreAmends.Dtos;

public class AmendFormDto : EntityDto<Guid>
{
    public StoreAmendTypeEnum AmendType { get; set; }
    public Guid InOutFormId { get; set; }
    public Guid RoomId { get; set; }
    public string Title { get; set; }
    public string Batch { get; set; }
    public string Remark { get; set; }
    public Guid? OperatorId { get; set; }
    public string OperatorName { get; set; }
    public DateTime CreationTime { get; set; }
    public List<AmendFormItemDto> Items { get; set; } = new();
}

/// <summary>An amendment of a store form: the form, and by how much (the bias) each of its products' lines changes.</summary>
public class CreateUpdateAmendFormDto
{
    /// <summary>The store form amended.</summary>
    public Guid InOutFormId { get; set; }
    public string Remark { get; set; }
    public List<CreateUpdateAmendFormItemDto> Items { get; set; } = new();
}

/// <summary>
/// Each item also records the SKU, room, shelf and production date it touches; the SKU and the
/// shelf may be null.
/// </summary>
public class AmendFormItemDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public string ProductNo { get; set; }
    public string ProductName { get; set; }
    public string ProductSpec { get; set; }
    public string Unit { get; set; }
    public decimal Price { get; set; }
    public Guid? ProductSkuId { get; set; }
    public Guid RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public DateTime? ProductionDate { get; set; }
    public decimal BeforeNum { get; set; }
    public decimal BiasNum { get; set; }
    public decimal AfterNum { get; set; }
}

public class CreateUpdateAmendFormItemDto
{
    public Guid ProductId { get; set; }
    public decimal BiasNum { get; set; }
}
