using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Store.InventoryInOut;

/// <summary>
/// A product's ledger in one room. SkipCount/MaxResultCount page the joined list (SkipCount is a 1-based page
/// number there); the *InStore, *OutStore and *CheckStore pairs page the three counts.
/// </summary>
public class QueryProductInventoryInOutDto : PagedAndSortedResultRequestDto
{
    public Guid ProductId { get; set; }
    public Guid? RoomId { get; set; }
    public int? SkipCountInStore { get; set; }
    public int? MaxResultCountInStore { get; set; }
    public int? SkipCountOutStore { get; set; }
    public int? MaxResultCountOutStore { get; set; }
    public int? SkipCountCheckStore { get; set; }
    public int? MaxResultCountCheckStore { get; set; }
}
