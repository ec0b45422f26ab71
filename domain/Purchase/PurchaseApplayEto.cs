/*
 * Carries an approved purchase application to other systems as plain data, with its lines nested
 * as Item objects. It has no behaviour, so whatever fills it decides every value.
 */
using System;
using System.Collections.Generic;

namespace Jalrinix.SparePart.Purchase;

/// <summary>An approved purchase application, as the other systems hear of it.</summary>
public class PurchaseApplayEto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string ApplayNo { get; set; }
    public string ApplayName { get; set; }
    public int? BusinessType { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public decimal TotalAmount { get; set; }
    public string CreatorName { get; set; }
    /// <summary>
    /// Starts as an empty list, not null, so an application sent with no lines still gives an empty
    /// Items.
    /// </summary>
    public List<Item> Items { get; set; } = new();

    public class Item
    {
        public Guid ProductId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public decimal Num { get; set; }
        public decimal Price { get; set; }
    }
}
