/*
 * Application service that recalculates category stock and lists the stored per-category totals.
 * The recalculation delegates to the stock manager inside a unit of work. The list call reads
 * stock rows, optionally narrowed to one room, and sorts them from highest stock down. It then
 * maps them to DTOs and fills each DTO's category code and name from the full category list.
 */
using AutoMapper;
using Jalrinix.SparePart.Products.Dtos;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.ProductCategories;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Uow;

namespace Jalrinix.SparePart.Products;

/// <summary>
/// 商品类目库存
/// </summary>
[Authorize]
public class ProductCategoryStockAppService : SparePartAppService, IProductCategoryStockAppService
{
    private readonly IProductCategoryStockRepository _productCategoryStockRepository;
    private readonly IProductCategoryManager _productCategoryManager;
    private readonly IProductCategoryStockManager _productCategoryStockManager;

    public ProductCategoryStockAppService(
        IProductCategoryStockRepository productCategoryStockRepository,
        IProductCategoryStockManager productCategoryStockManager,
        IProductCategoryManager productCategoryManager
        )
    {
        _productCategoryStockRepository = productCategoryStockRepository;
        _productCategoryStockManager = productCategoryStockManager;
        _productCategoryManager = productCategoryManager;
    }

    /// <summary>
    /// 商品类目库存重算
    /// </summary>
    [UnitOfWork]
    public async Task CalculateStockAsync()
    {
        // Recalculates every category, unlike the background job, which is limited to one form id;
        // the UnitOfWork attribute makes the manager's writes commit together.
        await _productCategoryStockManager.CalculateStockAsync();
    }

    public async Task<ListResultDto<ProductCategoryStockDto>> GetListAsync(GetProductCategoryStockRequestDto input)
    {
        // Without a room id, rows of every room are returned, so one category can appear once per
        // room.
        var query = (await _productCategoryStockRepository.GetQueryableAsync()).WhereIf(input.RoomId.HasValue, x => x.RoomId == input.RoomId.Value).OrderByDescending(x => x.Stock);

        var list = await AsyncExecuter.ToListAsync(query);

        return new ListResultDto<ProductCategoryStockDto>(
            await MapGetListOutputAsync(list)
            );
    }

    protected virtual async Task<List<ProductCategoryStockDto>> MapGetListOutputAsync(
        List<ProductCategoryStock> list)
    {
        // All categories are fetched once per call and searched in memory for each DTO, instead of
        // being queried per row.
        var categories = await _productCategoryManager.GetAllAsync();

        var dtos = ObjectMapper.Map<List<ProductCategoryStock>, List<ProductCategoryStockDto>>(list);

        foreach (var item in dtos)
        {
            var category = categories.FirstOrDefault(x => x.Id == item.CategoryId);
            item.CategoryCode = category.Code;
            item.CategoryName = category.Name;
        }

        return dtos;
    }
}
