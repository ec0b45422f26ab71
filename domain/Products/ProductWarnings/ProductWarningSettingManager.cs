/*
 * Upserts and deletes warning settings, looking each one up by product and room.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.Products.ProductWarnings;

public class ProductWarningSettingManager : DomainService, IProductWarningSettingManager
{
    private readonly IProductWarningSettingRepository _repository;

    public ProductWarningSettingManager(IProductWarningSettingRepository repository)
    {
        _repository = repository;
    }

    public async Task<ProductWarningSetting> CreateOrUpdateAsync(Guid productId, decimal maxLimit, decimal minLimit, Guid? roomId)
    {
        // A null roomId stands for the all-rooms setting. Only rooms that are equal are matched,
        // so the setting of a given room and the all-rooms setting are kept apart.
        var setting = await _repository.FirstOrDefaultAsync(x => x.ProductId == productId && x.RoomId == roomId);
        if (setting == null)
        {
            return await _repository.InsertAsync(new ProductWarningSetting(GuidGenerator.Create(), productId, roomId, maxLimit, minLimit, CurrentTenant.Id));
        }

        // Only the limits change; the product and room of an existing setting stay as they are.
        setting.MaxLimit = maxLimit;
        setting.MinLimit = minLimit;
        return await _repository.UpdateAsync(setting);
    }

    public async Task DeleteAsync(Guid productId, Guid? roomId)
    {
        // Deletes every setting that matches the pair; when none matches, nothing happens.
        await _repository.DeleteAsync(x => x.ProductId == productId && x.RoomId == roomId);
    }
}
