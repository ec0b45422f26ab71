using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Products.Products;

/// <summary>Filters of the product catalogue's page.</summary>
public class QueryProductRequestDto : PagedAndSortedResultRequestDto
{
    /// <summary>Part of the name, code or specification.</summary>
    public string Keyword { get; set; }
    public Guid? CategoryId { get; set; }
    /// <summary>Comma-separated category ids; each also takes in its sub-categories.</summary>
    public string CategoryIds { get; set; }
    public Guid? FactoryId { get; set; }
    public Guid? SupplierId { get; set; }
    public bool? IsNeedScan { get; set; }
    /// <summary>Tag names that a product must all carry.</summary>
    public List<string> Tags { get; set; }
}

/// <summary>Products whose fields equal the given ones (a blank field does not filter).</summary>
public class GetListProductDto
{
    public string Name { get; set; }
    public string Code { get; set; }
    public string Specification { get; set; }
    public string Unit { get; set; }
    public string Factory { get; set; }
    public string Supplier { get; set; }
    public string Category { get; set; }
}

public class GetListProductByIdsDto
{
    public List<Guid> ProductIds { get; set; }
}

public class GetListProductByCodesDto
{
    public List<string> ProductCodes { get; set; }
}

/// <summary>Filters of the product list with stock.</summary>
public class QueryListWithStockRequestDto : PagedResultRequestDto
{
    /// <summary>Only stock put in from this day on counts.</summary>
    public DateTime? StartDate { get; set; }
    /// <summary>Only stock put in up to this day (inclusive) counts.</summary>
    public DateTime? EndDate { get; set; }
    /// <summary>Part of the name, code or specification.</summary>
    public string Filter { get; set; }
    /// <summary>Only the stock of this room counts.</summary>
    public Guid? RoomId { get; set; }
    /// <summary>The category, with its sub-categories.</summary>
    public Guid? CategoryId { get; set; }
    /// <summary>Tag names that a product must all carry.</summary>
    public List<string> Tags { get; set; } = new();
}

public class GetListWithStockByIdsRequestDto
{
    public List<Guid> ProductIds { get; set; } = new();
    public Guid RoomId { get; set; }
}

/// <summary>The identity of a product in a stock import: two rows with equal values name the same product.</summary>
public record UpdateProductDto
{
    public decimal Price { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string FactoryName { get; set; }
    public string SpecificationName { get; set; }
    public string SupplierName { get; set; }
    public string CategoryFullName { get; set; }
}

/// <summary>One row of a stock import or export: a product and its stock on one shelf.</summary>
public class UpdateProductStockDto
{
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string SpecificationName { get; set; }
    public string FactoryName { get; set; }
    public string SupplierName { get; set; }
    /// <summary>The category path, names joined by '/'.</summary>
    public string CategoryFullName { get; set; }
    public decimal Price { get; set; }
    public string Unit { get; set; }
    public string Remark { get; set; }
    /// <summary>"room/…/shelf": the room's name first, the shelf's name last.</summary>
    public string RoomArea { get; set; }
    public decimal CurrentStock { get; set; }
}

/// <summary>Labels to print: how many of each product.</summary>
public class CodeMarkRequestDto
{
    public List<CodeMarkItemDto> CodeMarkItems { get; set; } = new();
}

public class CodeMarkItemDto
{
    public Guid ProductId { get; set; }
    public int Num { get; set; }
}

/// <summary>The request of the warehouse system's product list.</summary>
public class GetProductFromWmsReq
{
    public string wmsno { get; set; }
    public string ownerkey { get; set; }
    public string uuid { get; set; }
    public int page { get; set; }
    public int pagesize { get; set; }
}
