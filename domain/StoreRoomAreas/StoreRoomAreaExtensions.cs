using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalrinix.SparePart.StoreRoomAreas;

public static class StoreRoomAreaExtensions
{
    /// <summary>
    /// The shelf's name with the names of the areas above it, from the top: "A/03" for shelf "03" in area "A".
    /// Empty when the shelf is not in the list.
    /// </summary>
    public static string GetRoomAreaName(this List<StoreRoomArea> areas, Guid shelfId)
        => areas.FirstOrDefault(x => x.Id == shelfId)?.GetFullName(areas) ?? "";
}
