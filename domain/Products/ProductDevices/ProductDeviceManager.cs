/*
 * Finds or creates the device entry of a product.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.Products.ProductDevices;

public class ProductDeviceManager : DomainService, IProductDeviceManager
{
    private readonly IRepository<ProductDevice, Guid> _repository;

    public ProductDeviceManager(IRepository<ProductDevice, Guid> repository)
    {
        _repository = repository;
    }

    public async Task<ProductDevice> CreateIfNotContains(Guid productId, int maintenancePeriod)
    {
        var device = await _repository.FirstOrDefaultAsync(x => x.ProductId == productId);
        // An existing entry is returned unchanged, so maintenancePeriod only applies when a new
        // entry is made.
        if (device != null) return device;
        return await _repository.InsertAsync(new ProductDevice(GuidGenerator.Create(), productId, maintenancePeriod, CurrentTenant.Id));
    }
}
