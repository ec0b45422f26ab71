using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreAmends;

/// <summary>One line of a stock amendment: the store form line's quantity before and after, and the bias between.</summary>
public class AmendFormItem : FullAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid FormId { get; set; }
    public Guid RoomId { get; set; }
    public Guid? ShelfId { get; set; }
    public Guid? ProductSkuId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductNo { get; set; }
    public string ProductName { get; set; }
    public string ProductSpec { get; set; }
    public string Unit { get; set; }
    public decimal Price { get; set; }
    public DateTime? ProductionDate { get; set; }
    public decimal BeforeNum { get; set; }
    public decimal BiasNum { get; set; }
    public decimal AfterNum { get; set; }

    /// <summary>A new line with a key of its own (lines are mapped from the input, with no key).</summary>
    protected AmendFormItem() : base(Guid.NewGuid()) { }

    public AmendFormItem(Guid id) : base(id) { }
}
