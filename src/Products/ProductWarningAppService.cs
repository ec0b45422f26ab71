/*
 * Paged CRUD service for stock warnings. Its list shows only warnings whose level is not Passed,
 * ordered from the highest level down, and can be narrowed by a text that must appear in the
 * product name or code. After the base class pages and maps the results, GetListAsync adds each
 * product's tag names by loading the product entities one at a time.
 */
using Jalrinix.SparePart.Products.Dtos;
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.ProductWarnings;
using Jalrinix.SparePart.Products.Products;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Products;

/// <summary>
/// 库存预警
/// </summary>
[Authorize]
public class ProductWarningAppService :
    CrudAppService<
        ProductWarning, //实体类型
        ProductWarningDto, //用于展示的实体DTO类型
        System.Guid, //实体Id的数据类型
        GetProductWarningRequestDto,//用于在列表页面过滤的DTO类型
        CreateUpdateProductWarningDto, //用于在创建和更新操作中接收参数数据的DTO类型
        CreateUpdateProductWarningDto>
    , IProductWarningAppService
{
    private readonly IRepository<StoreProductEntity, System.Guid> _productRepository;
    private readonly IProductWarningRepository _repository;

    public ProductWarningAppService(
        IRepository<StoreProductEntity, System.Guid> productRepository,
        IProductWarningRepository repository)
        : base(repository)
    {
        _productRepository = productRepository;
        _repository = repository;
    }


    /// <summary>
    /// 创建需要过滤的请求IQueryable的辅助方法
    /// 并且可以在不同的方法中重用它来维持查询过滤器的一致性
    /// </summary>
    protected override async Task<IQueryable<ProductWarning>> CreateFilteredQueryAsync(
        GetProductWarningRequestDto input)
    {
        // Passed rows are filtered out here as well as deleted by the warning job, so a Passed row
        // written through create or update still does not appear in this list.
        return (await Repository.GetQueryableAsync()).Where(x => x.Level != ProductWarningLevel.Passed)
            .WhereIf(!input.Filter.IsNullOrEmpty(),
                x => x.ProductName.Contains(input.Filter) || x.ProductCode.Contains(input.Filter))
            .OrderByDescending(x => x.Level);
    }

    public override async Task<PagedResultDto<ProductWarningDto>> GetListAsync(
        GetProductWarningRequestDto input)
    {
        var result = await base.GetListAsync(input);

        foreach (var item in result.Items)
        {
            // This makes one lookup per item on the current page; a product that is no longer
            // found leaves ProductTags as it was mapped.
            var product = await _productRepository.FindAsync(item.ProductId);
            if (product != null)
            {
                item.ProductTags = product.Tags.Select(x => x.Tag.Name).ToList();
            }
        }

        return result;
    }
}
