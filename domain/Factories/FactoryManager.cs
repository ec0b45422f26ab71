/*
 * Creates factory records and refuses a name that another factory already holds. It also offers a
 * find-or-create by name, which goes through the same check.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.Factories;

public class FactoryManager : DomainService, IFactoryManager
{
    private readonly IRepository<FactoryEntity, Guid> _factoryRepository;

    public FactoryManager(IRepository<FactoryEntity, Guid> factoryRepository)
    {
        _factoryRepository = factoryRepository;
    }

    public async Task<FactoryEntity> CreateAsync(FactoryEntity factory)
    {
        // The Id test lets a factory pass when the only row with that name is itself. Any other
        // holder of the name throws a UserFriendlyException before anything is inserted.
        if (await _factoryRepository.AnyAsync(x => x.FactoryName == factory.FactoryName && x.Id != factory.Id))
            throw new UserFriendlyException("名称" + factory.FactoryName + "已经存在");
        // Saved at once, so a later look-up by name in the same unit of work finds it.
        return await _factoryRepository.InsertAsync(factory, autoSave: true);
    }

    public async Task<FactoryEntity> CreateIfNotContainsAsync(string name)
    {
        var factory = await _factoryRepository.FirstOrDefaultAsync(x => x.FactoryName == name);
        if (factory != null) return factory;
        return await CreateAsync(new FactoryEntity(GuidGenerator.Create()) { TenantId = CurrentTenant.Id, FactoryName = name });
    }
}
