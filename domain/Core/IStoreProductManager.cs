using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SparePart.Core;

/// <summary>Chooses the SKUs that stock is taken from.</summary>
public interface IStoreProductManager
{
    /// <summary>
    /// The SKUs of a product in a room to take <paramref name="num"/> from, the oldest (by production date) first, and
    /// how many to take from each. Refuses when the room holds fewer than <paramref name="num"/>.
    /// </summary>
    Task<List<ProductSkuTake>> GetSkusAsync(Guid roomId, Guid productId, decimal num);
}

/// <summary>How many to take from one SKU.</summary>
public class ProductSkuTake
{
    public Guid SkuId { get; set; }
    public decimal Count { get; set; }
}
