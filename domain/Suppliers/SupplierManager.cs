/*
 * Adds suppliers while keeping their names unique. CreateAsync refuses a name that another
 * supplier already holds, then saves at once. CreateIfNotContainsAsync returns the first supplier
 * with the name, or builds one for the current tenant and passes it through CreateAsync.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.Suppliers;

public class SupplierManager : DomainService, ISupplierManager
{
    private readonly IRepository<Supplier, Guid> _supplierRepository;

    public SupplierManager(IRepository<Supplier, Guid> supplierRepository)
    {
        _supplierRepository = supplierRepository;
    }

    public async Task<Supplier> CreateAsync(Supplier supplier)
    {
        // Only a row with a different id counts as a clash, so a supplier is not blocked by its
        // own row.
        if (await _supplierRepository.AnyAsync(x => x.SupplierName == supplier.SupplierName && x.Id != supplier.Id))
            throw new UserFriendlyException($"名称{supplier.SupplierName}已经存在");
        // Saved at once, so a later look-up by name in the same unit of work finds it.
        return await _supplierRepository.InsertAsync(supplier, autoSave: true);
    }

    public async Task<Supplier> CreateIfNotContainsAsync(string name)
    {
        var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.SupplierName == name);
        if (supplier != null) return supplier;
        return await CreateAsync(new Supplier(GuidGenerator.Create()) { TenantId = CurrentTenant.Id, SupplierName = name });
    }
}
