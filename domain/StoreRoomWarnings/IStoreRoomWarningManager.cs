using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalrinix.SparePart.StoreRoomWarnings;

/// <summary>Keeps each product's stock per store room (<see cref="StoreRoomWarning"/>) equal to its SKUs.</summary>
public interface IStoreRoomWarningManager
{
    /// <summary>
    /// Sets the current number of each product in each room to the sum of its SKUs there, adding the rooms' rows
    /// that are missing; a row of a room where the product has no SKU left is set to zero.
    /// </summary>
    Task UpdateAsync(List<Guid> productIds);
}
