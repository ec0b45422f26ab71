using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.RequestProductForms;

/// <summary>One line of a request form.</summary>
public class RequestProductFormItemEntity : FullAuditedEntity<long>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected RequestProductFormItemEntity() { }

    public RequestProductFormItemEntity(long id) : base(id) { }
}
