using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Store.InventoryInOut;

public class ProductInventoryInOutDto : EntityDto<Guid>
{
    public string ProductName { get; set; }
    public string CategoryCode { get; set; }
    public List<string> Tags { get; set; }
}
