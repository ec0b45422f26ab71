using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.Products;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Store;

/// <summary>Outbound forms: the SKUs to take from, create, read, list, and the WMS's outbound by codes.</summary>
public interface IOutStoreAppService : IApplicationService
{
    Task<List<ProductSkuDto>> GetProductSkuListByProductId(Guid productId, Guid roomId);

    Task<ProductSkuDto> GetProductSkuByAssetCodeAsync(string assetCode);

    Task<Guid> OutStoreAsync(CreateOutStoreFormDto input);

    Task<StoreFormDto> GetOutStoreFormAsync(Guid outStoreFormId);

    Task<PagedResultDto<StoreFormDto>> GetOutStoreFormListAsync(QueryInStoreFormDto param);

    Task OutStoreFromWmsAsync(ImportOutStoreFormDto input);
}
