using System;
using System.Threading.Tasks;

namespace Jalrinix.SparePart.Products.ProductWarnings;

/// <summary>Keeps at most one warning setting per product and room (a null room: all rooms).</summary>
public interface IProductWarningSettingManager
{
    /// <summary>Sets the limits of the product's setting for the room, adding the setting if it has none.</summary>
    Task<ProductWarningSetting> CreateOrUpdateAsync(Guid productId, decimal maxLimit, decimal minLimit, Guid? roomId);

    /// <summary>Removes the product's setting for the room, if any.</summary>
    Task DeleteAsync(Guid productId, Guid? roomId);
}
