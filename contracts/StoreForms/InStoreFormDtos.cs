using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Store;

/// <summary>An inbound form to create: the room, its lines and the form's header fields.</summary>
public class CreateInStoreFormDto
{
    public Guid RoomId { get; set; }
    /// <summary>The form type as a number of <c>StoreFormOperateTypeEnum</c>; none means a plain inbound form.</summary>
    public int? FormType { get; set; }
    public string StoreName { get; set; }
    public DateTime? StartDate { get; set; }
    public string Review { get; set; }
    public string StoreFormRemark { get; set; }
    public string StoreFormImages { get; set; }
    public DateTime? FormDate { get; set; }
    public string FormNo { get; set; }
    public string Batch { get; set; }
    public Guid? OperatorId { get; set; }
    public string OperatorName { get; set; }
    public DateTime? OperationTime { get; set; }
    public int? FormBusinessType { get; set; }
    public Guid? StockCheckFormId { get; set; }
    public bool IsFinished { get; set; }
    public bool IsOperatingSystemOfWms { get; set; }
    public Guid? RequestFormId { get; set; }
    public List<InStoreFormItemDto> Items { get; set; } = new();
}

/// <summary>One line of an inbound form: a product put on a shelf.</summary>
public class InStoreFormItemDto
{
    public Guid ProductId { get; set; }
    public Guid? ShelfId { get; set; }
    public decimal Num { get; set; }
    public DateTime? ProductionDate { get; set; }
}

/// <summary>Filter of the inbound (and outbound, stock-taking) form lists.</summary>
public class QueryInStoreFormDto : PagedAndSortedResultRequestDto
{
    /// <summary>Part of the batch number, or of a line's product name or code.</summary>
    public string Keyword { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public Guid? RoomId { get; set; }

    /// <summary>The cache key of the list page that this filter asks for.</summary>
    public string GetKey() =>
        $"{Keyword}|{StartDate:O}|{EndDate:O}|{RoomId}|{Sorting}|{SkipCount}|{MaxResultCount}";
}

/// <summary>An inbound form sent by the WMS: room, products and shelves by code.</summary>
public class ImportInStoreFormDto
{
    public string RoomCode { get; set; }
    public List<ImportInStoreFormItemDto> Items { get; set; } = new();
}

public class ImportInStoreFormItemDto
{
    public string ProductCode { get; set; }
    public string ShelfCode { get; set; }
    public decimal Num { get; set; }
    public DateTime? ProductionDate { get; set; }
}
