using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreAmends;

/// <summary>One line of a stock amendment.</summary>
public class AmendFormItem : FullAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected AmendFormItem() { }

    public AmendFormItem(Guid id) : base(id) { }
}
