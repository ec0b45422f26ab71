using System;
using System.Collections.Generic;
using SparePart.Core;

namespace Jalrinix.SparePart.Store;

/// <summary>An outbound form to create: SKU lines, or the request form whose lines are issued.</summary>
public class CreateOutStoreFormDto
{
    public Guid RoomId { get; set; }
    public StoreFormOperateTypeEnum FormType { get; set; } = StoreFormOperateTypeEnum.Out;
    public Guid? OperatorId { get; set; }
    public Guid? RequestFormId { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    public string StoreFormRemark { get; set; }
    public string StoreFormImages { get; set; }
    public List<OutStoreFormItemDto> Items { get; set; } = new();
}

/// <summary>One line of an outbound form: a quantity taken from a SKU, with the asset codes of the pieces.</summary>
public class OutStoreFormItemDto
{
    public Guid ProductSkuId { get; set; }
    public decimal Num { get; set; }
    public List<string> AssetCodes { get; set; } = new();
}

/// <summary>An outbound form sent by the WMS: room and products by code.</summary>
public class ImportOutStoreFormDto
{
    public string RoomCode { get; set; }
    public List<ImportOutStoreFormItemDto> Items { get; set; } = new();
}

public class ImportOutStoreFormItemDto
{
    public string ProductCode { get; set; }
    public decimal Num { get; set; }
}
