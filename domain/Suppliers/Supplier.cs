/*
 * A product supplier with a name and an address, kept per tenant and carrying the full audit and
 * soft-delete fields of its ABP base class.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Suppliers;

/// <summary>A supplier of products; its name is unique.</summary>
public class Supplier : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string SupplierName { get; set; }
    public string SupplierAddress { get; set; }

    protected Supplier() { }

    public Supplier(Guid id) : base(id) { }
}
