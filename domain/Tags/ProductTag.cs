/*
 * Join row that links a product to a tag. GetKeys returns the pair of ids, the same composite key
 * the DbContext sets, so a product can hold each tag at most once.
 */
using System;
using Jalrinix.SparePart.Products.Products;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePart.Tags;

/// <summary>Links a product to one of its tags.</summary>
public class ProductTag : Entity
{
    public Guid ProductId { get; set; }
    public Guid TagId { get; set; }
    public StoreProductEntity Product { get; set; }
    public Tag Tag { get; set; }

    protected ProductTag() { }

    public ProductTag(Guid productId, Guid tagId)
    {
        ProductId = productId;
        TagId = tagId;
    }

    public override object[] GetKeys() => new object[] { ProductId, TagId };
}
