using System;
using System.Collections.Generic;
using SparePart.Core;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreAmends;

/// <summary>A stock amendment (red reversal or scrap) of the lines of a store form.</summary>
public class AmendForm : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public StoreAmendTypeEnum AmendType { get; set; }
    /// <summary>The store form amended.</summary>
    public Guid InOutFormId { get; set; }
    public Guid RoomId { get; set; }
    public string Title { get; set; }
    public string Batch { get; set; }
    public string Remark { get; set; }
    public Guid? OperatorId { get; set; }
    public string OperatorName { get; set; }
    public List<AmendFormItem> Items { get; set; } = new();

    protected AmendForm() { }

    public AmendForm(Guid id) : base(id) { }
}
