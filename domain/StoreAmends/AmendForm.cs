using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreAmends;

/// <summary>A stock amendment (red reversal or scrap).</summary>
public class AmendForm : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected AmendForm() { }

    public AmendForm(Guid id) : base(id) { }
}
