using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.ProductWarnings;

/// <summary>A stock warning raised for a product: its stock against its limits, and the level that follows.</summary>
public class ProductWarning : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    /// <summary>The room whose setting raised the warning.</summary>
    public Guid? RoomId { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal MinLimit { get; set; }
    public decimal Stock { get; set; }
    public ProductWarningLevel Level { get; set; }

    protected ProductWarning() { }

    public ProductWarning(Guid id, Guid productId, string productName, string productCode, decimal maxLimit, decimal minLimit,
        decimal stock, Guid? tenantId) : base(id)
    {
        TenantId = tenantId;
        Update(id, productId, productName, productCode, maxLimit, minLimit, stock);
    }

    /// <summary>Sets the product, limits and stock, and the level that they give.</summary>
    public void Update(Guid id, Guid productId, string productName, string productCode, decimal maxLimit, decimal minLimit, decimal stock)
    {
        ProductId = productId;
        ProductName = productName;
        ProductCode = productCode;
        MaxLimit = maxLimit;
        MinLimit = minLimit;
        Stock = stock;
        Level = GetLevel(maxLimit, minLimit, stock);
    }

    /// <summary>
    /// None left while a minimum is set: <see cref="ProductWarningLevel.Empty"/>; below the minimum:
    /// <see cref="ProductWarningLevel.Low"/>; above a maximum that is set (over zero): <see cref="ProductWarningLevel.High"/>;
    /// else <see cref="ProductWarningLevel.Passed"/>.
    /// </summary>
    public static ProductWarningLevel GetLevel(decimal maxLimit, decimal minLimit, decimal stock)
    {
        if (minLimit > 0 && stock <= 0) return ProductWarningLevel.Empty;
        if (stock < minLimit) return ProductWarningLevel.Low;
        if (maxLimit > 0 && stock > maxLimit) return ProductWarningLevel.High;
        return ProductWarningLevel.Passed;
    }
}

/// <summary>How serious a warning is; a higher value is more serious.</summary>
public enum ProductWarningLevel
{
    /// <summary>The stock is within its limits.</summary>
    Passed = 0,
    /// <summary>More than the maximum.</summary>
    High = 1,
    /// <summary>Less than the minimum.</summary>
    Low = 2,
    /// <summary>None left.</summary>
    Empty = 3,
}
