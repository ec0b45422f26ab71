using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Products.Dtos;

public class GetProductDeviceRequestDto : PagedAndSortedResultRequestDto
{
    /// <summary>Part of the product's name.</summary>
    public string Filter { get; set; }
}

public class GetProductWarningRequestDto : PagedAndSortedResultRequestDto
{
    /// <summary>Part of the product's name or code.</summary>
    public string Filter { get; set; }
}

public class GetProductWarningSettingRequestDto : PagedAndSortedResultRequestDto
{
    public Guid? ProductId { get; set; }
}

public class GetProductCategoryStockRequestDto
{
    public Guid? RoomId { get; set; }
}
