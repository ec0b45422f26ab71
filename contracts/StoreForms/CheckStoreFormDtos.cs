using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Store;

/// <summary>A stock-taking form to create: the counted quantity of each SKU of a room.</summary>
public class CreateCheckStoreFormDto
{
    public Guid RoomId { get; set; }
    public Guid? OperatorId { get; set; }
    public List<CreateCheckStoreFormItemDto> Items { get; set; } = new();
}

/// <summary>One counted line: an existing SKU (by id), or a new one of the product on the shelf.</summary>
public class CreateCheckStoreFormItemDto
{
    public Guid? ProductSkuId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? ShelfId { get; set; }
    public decimal Num { get; set; }
    public DateTime? ProductionDate { get; set; }
}

/// <summary>Which counted lines to list: those that found more, or less, than the stock held.</summary>
public enum CheckStoreTypeEnum
{
    Plus = 1,
    Minus = 2
}

/// <summary>Filter of the stock-taking lines.</summary>
public class QueryCheckStoreFormItemDto : PagedAndSortedResultRequestDto
{
    public Guid? RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public Guid? ProductId { get; set; }
    /// <summary>Part of the product name.</summary>
    public string Keyword { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public CheckStoreTypeEnum? CheckStoreType { get; set; }
}

/// <summary>A page of stock-taking lines with the total found over (PY) and under (PK, negative) the stock held.</summary>
public class CheckStoreFormItemPagedResultDto<T> : PagedResultDto<T>
{
    public decimal TotalNumPY { get; set; }
    public decimal TotalNumPK { get; set; }

    public CheckStoreFormItemPagedResultDto() { }

    public CheckStoreFormItemPagedResultDto(long totalCount, IReadOnlyList<T> items) : base(totalCount, items) { }
}
