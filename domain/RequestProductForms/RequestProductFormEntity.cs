using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.RequestProductForms;

/// <summary>A request form: a requisition, a borrowing or a move between rooms.</summary>
public class RequestProductFormEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected RequestProductFormEntity() { }

    public RequestProductFormEntity(Guid id) : base(id) { }
}
