/*
 * Carries a taken request form to other systems as a distributed event, with its lines as nested
 * Items. RequestProductFormEntity.PublishDistributedEventData fills it, passing in the room code
 * and name rather than the room id.
 */
using System;
using System.Collections.Generic;

namespace Jalrinix.SparePart.RequestProductForms;

/// <summary>A requisition that was taken, as the other systems hear of it.</summary>
public class RequestProductFormEto
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string Code { get; set; }
    public string Title { get; set; }
    public Guid? RequestUserId { get; set; }
    public string RequestUserName { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    public string RoomCode { get; set; }
    public string RoomName { get; set; }
    public int? BusinessType { get; set; }
    public string BusinessNo { get; set; }
    public string BusinessName { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public List<Item> Items { get; set; } = new();

    public class Item
    {
        public Guid ProductId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        /// <summary>
        /// A whole number, copied from the form line's Num.
        /// </summary>
        public int Num { get; set; }
    }
}
