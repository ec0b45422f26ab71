/*
 * A named unit of measure for products, kept per tenant; the public constructor sets the id,
 * tenant and name, and the protected one serves the ORM.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Units;

/// <summary>A unit of measure for products (piece, roll, ...).</summary>
public class ProductUnitList : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string UnitName { get; set; }

    protected ProductUnitList() { }

    public ProductUnitList(Guid id, Guid? tenantId, string unitName) : base(id)
    {
        TenantId = tenantId;
        UnitName = unitName;
    }
}
