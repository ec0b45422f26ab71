/*
 * Declares the store-room service. Create, update and delete answer with a string, and
 * CreateOrUpdateAsync takes the same CreateStoreDto as create and update. It also returns per-room
 * stock totals and offers a test-data seeding call that reports success as a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Store;

public interface IStoreAppService : IApplicationService
{
    Task<string> CreateAsync(CreateStoreDto input);
    Task<string> UpdateAsync(CreateStoreDto input);
    Task<string> CreateOrUpdateAsync(CreateStoreDto input);
    Task<List<StoreRoomDto>> GetAllListAsync();
    Task<string> DeleteAsync(Guid id);
    Task<ListResultDto<StoreRoomStockDto>> GetRoomStockAsync();
    Task<bool> InitStoreTestDataAsync(Guid? tenant = null);
}
