using System;
using System.Threading.Tasks;

namespace Jalrinix.SparePart.Products.ProductDevices;

public interface IProductDeviceManager
{
    /// <summary>Gives the product a device entry unless it has one already.</summary>
    Task<ProductDevice> CreateIfNotContains(Guid productId, int maintenancePeriod);
}
