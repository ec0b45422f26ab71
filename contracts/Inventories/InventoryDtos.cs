using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Inventories;

public class InventoryDto : EntityDto<Guid>
{
}

public class ProductInventoryDto : EntityDto<Guid>
{
    public string ProductName { get; set; }
    public string CategoryCode { get; set; }
    public List<string> Tags { get; set; }
}

public class ProductWithSkuDto : EntityDto<Guid>
{
    public string ProductName { get; set; }
}
