/*
 * Joins a shelf to a category code as an entity whose identity is the pair itself.
 * StoreRoomArea.AddProductCategory creates these links and skips a code the shelf already has.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePart.StoreRoomAreas;

/// <summary>Links a shelf to a product category, by the category's code.</summary>
public class StoreRoomAreaProductCategory : Entity
{
    public Guid StoreRoomAreaId { get; set; }
    public string CategoryCode { get; set; }

    protected StoreRoomAreaProductCategory() { }

    public StoreRoomAreaProductCategory(Guid storeRoomAreaId, string categoryCode)
    {
        StoreRoomAreaId = storeRoomAreaId;
        CategoryCode = categoryCode;
    }

    /// <summary>
    /// The composite key is the area id and the category code, so two links with the same pair
    /// count as the same entity.
    /// </summary>
    public override object[] GetKeys() => new object[] { StoreRoomAreaId, CategoryCode };
}
