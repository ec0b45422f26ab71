using System;
using System.Collections.Generic;
using SparePart.Core;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Store;

/// <summary>Filter of the store-form list.</summary>
public class GetStoreFormRequestDto : PagedAndSortedResultRequestDto
{
    /// <summary>An asset code that one of the form's lines carries.</summary>
    public string AssetCode { get; set; }
    /// <summary>Part of the title, or of a line's product name.</summary>
    public string Filter { get; set; }
    public Guid? RoomId { get; set; }
    public DateTime? Begin { get; set; }
    public DateTime? End { get; set; }
    public List<StoreFormOperateTypeEnum> Types { get; set; }
}

public class GetCurrentDateStatisticsRequestDto
{
    public Guid? RoomId { get; set; }
}

public class GetStoreFormMonthStatisticsRequestDto
{
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
    public Guid? RoomId { get; set; }
}

/// <summary>The quantities put in and taken out in one period (a day or a month).</summary>
public class StoreFormDateStatisticsDto
{
    public Guid? RoomId { get; set; }
    public DateTime Date { get; set; }
    public decimal InStore { get; set; }
    public decimal OutStore { get; set; }
}
