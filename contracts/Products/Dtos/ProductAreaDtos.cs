using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Products.Dtos;

public class ProductCategoryStockDto : EntityDto<Guid>
{
    public Guid CategoryId { get; set; }
    public string CategoryCode { get; set; }
    public string CategoryName { get; set; }
}

public class ProductDeviceDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public int MaintenancePeriod { get; set; }
}

public class CreateUpdateProductDeviceDto
{
    public Guid ProductId { get; set; }
    public int MaintenancePeriod { get; set; }
}

public class ProductWarningDto : EntityDto<Guid>
{
    public List<string> ProductTags { get; set; }
}

public class CreateUpdateProductWarningDto
{
}

public class ProductWarningSettingDto : EntityDto<Guid>
{
}

public class CreateProductWarningSettingDto
{
}

public class UpdateProductWarningSettingDto
{
}
