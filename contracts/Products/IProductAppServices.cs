/*
 * Contracts for products and the services around them. IProductAppService covers the catalogue,
 * with create and update sharing CreateProductDto, lookups by fields, ids or codes, and a code
 * check. It also covers stock views, stock import and export through UpdateProductStockDto, and
 * label printing. The device, warning and warning-setting services are plain ICrudAppService
 * contracts over the shapes of those names. The category stock service pairs a recalculation with
 * a read of its results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.Dtos;
using Jalrinix.SparePart.Products.Products;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Products;

public interface IProductAppService : IApplicationService
{
    Task<ProductDto> CreateAsync(CreateProductDto input);
    Task<ProductDto> UpdateAsync(CreateProductDto input);
    Task<string> DeleteAsync(Guid id);
    Task<PagedResultDto<ProductDto>> GetListAsync(QueryProductRequestDto param);
    Task<bool> IsProductCodeExist(string prodcutCode);
    Task GetProductFromWmsAsync();
    Task<ListResultDto<ProductDto>> GetListProductsAsync(GetListProductDto input);
    Task<ListResultDto<ProductDto>> GetListProductsByIdsAsync(GetListProductByIdsDto input);
    Task<ListResultDto<ProductDto>> GetListProductsByCodesAsync(GetListProductByCodesDto input);
    Task<PagedResultDto<ProductWithStockDto>> GetListWithStockAsync(QueryListWithStockRequestDto input);
    Task<ListResultDto<ProductWithStockDto>> GetAllListWithStockAsync(QueryListWithStockRequestDto input);
    /// <summary>
    /// Returns stock keyed by product id rather than as rows.
    /// </summary>
    Task<Dictionary<Guid, decimal>> GetListWithStockByIdsAsync(GetListWithStockByIdsRequestDto input);
    Task UpdateProductStockAsync(List<UpdateProductStockDto> input);
    /// <summary>
    /// Produces rows in the same shape that UpdateProductStockAsync takes, for one room.
    /// </summary>
    Task<List<UpdateProductStockDto>> GetProductStocksAsync(Guid roomId);
    Task CodeMarkAsync(CodeMarkRequestDto input);
}

public interface IProductDeviceAppService : ICrudAppService<ProductDeviceDto, Guid, GetProductDeviceRequestDto, CreateUpdateProductDeviceDto, CreateUpdateProductDeviceDto>
{
}

public interface IProductWarningAppService : ICrudAppService<ProductWarningDto, Guid, GetProductWarningRequestDto, CreateUpdateProductWarningDto, CreateUpdateProductWarningDto>
{
}

/// <summary>
/// Uses a separate update shape, so an update carries no product id.
/// </summary>
public interface IProductWarningSettingAppService : ICrudAppService<ProductWarningSettingDto, Guid, GetProductWarningSettingRequestDto, CreateProductWarningSettingDto, UpdateProductWarningSettingDto>
{
}

public interface IProductCategoryStockAppService : IApplicationService
{
    Task CalculateStockAsync();
    Task<ListResultDto<ProductCategoryStockDto>> GetListAsync(GetProductCategoryStockRequestDto input);
}
