using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Products.Products;

public class ProductDto : EntityDto<Guid>
{
    public string ProductName { get; set; }
    public Guid CategoryId { get; set; }
    public Guid? FactoryId { get; set; }
    public Guid? SupplierId { get; set; }
    public List<string> Tags { get; set; }
}

public class CreateProductDto
{
    public Guid? Id { get; set; }
    public string ProductName { get; set; }
    public Guid CategoryId { get; set; }
    public string FactoryName { get; set; }
    public string SupplierName { get; set; }
    public List<string> Tags { get; set; }
}

public class ProductSkuDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public Guid RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public int Num { get; set; }
}

public class ProductWithStockDto
{
}
