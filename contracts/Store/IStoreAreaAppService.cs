/*
 * Declares the shelf (area) service: create, update, delete and list areas, move an area within
 * its room's tree, renumber siblings, and replace the product categories linked to a shelf.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.SparePart.Store.StoreArea;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Store;

public interface IStoreAreaAppService : IApplicationService
{
    Task<StoreAreaDto> CreateAsync(CreateStoreAreaDto input);
    Task<StoreAreaDto> UpdateAsync(UpdateStoreAreaDto input);
    Task DeleteAsync(Guid id);
    Task<List<StoreAreaDto>> GetListAsync(QueryStoreAreaDto param);
    Task MoveAreaAsync(MoveAreaDto input);
    Task ReOrderAreaAsync(ReOrderAreaDto input);
    Task LinkProductCategoryAsync(StoreAreaLinkProductCategoryDto input);
}
