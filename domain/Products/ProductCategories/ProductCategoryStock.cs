/*
 * Entity holding one category's stock total in one store room. ProductCategoryStockManager
 * inserts, updates and deletes these rows.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.ProductCategories;

/// <summary>The stock of one product category (with its sub-categories) in one store room.</summary>
public class ProductCategoryStock : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid CategoryId { get; set; }
    public Guid RoomId { get; set; }
    public decimal Stock { get; set; }

    protected ProductCategoryStock() { }

    public ProductCategoryStock(Guid id) : base(id) { }

    /// <summary>
    /// Used when a room gets its first row for a category; the caller passes the tenant in.
    /// </summary>
    public ProductCategoryStock(Guid id, Guid categoryId, Guid roomId, decimal stock, Guid? tenantId) : base(id)
    {
        CategoryId = categoryId;
        RoomId = roomId;
        Stock = stock;
        TenantId = tenantId;
    }
}
