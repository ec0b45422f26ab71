using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Products.ProductDevices;

/// <summary>The product devices; with details, each is read with its product.</summary>
public interface IProductDeviceRepository : IRepository<ProductDevice, Guid>
{
}
