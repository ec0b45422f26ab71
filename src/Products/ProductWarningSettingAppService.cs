/*
 * CRUD service for per-product warning settings. Create, update and delete are each guarded by
 * their own permission name, and the list can be narrowed to one product.
 */
using Jalrinix.SparePart.Products.Dtos;
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.Localization;
using Jalrinix.SparePart.Products.ProductWarnings;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Products;

/// <summary>
/// 商品预警配置
/// </summary>
[Authorize]
public class ProductWarningSettingAppService : CrudAppService<
        ProductWarningSetting, //实体类型
        ProductWarningSettingDto, //用于展示的实体DTO类型
        Guid, //实体Id的数据类型
        GetProductWarningSettingRequestDto, //用于在列表页面过滤的DTO类型
        CreateProductWarningSettingDto, //用于在创建操作中接收参数数据的DTO类型
        UpdateProductWarningSettingDto>, //用于在更新操作中接收参数数据的DTO类型
IProductWarningSettingAppService
{
    private readonly IProductWarningSettingRepository _repository;

    public ProductWarningSettingAppService(IProductWarningSettingRepository repository)
        : base(repository)
    {
        _repository = repository;
        // Selects the resource used to localize this service's messages.
        LocalizationResource = typeof(SparePartResource);
    }

    protected override string CreatePolicyName => "SparePart.ProductWarningSettings.Create";
    protected override string UpdatePolicyName => "SparePart.ProductWarningSettings.Update";
    protected override string DeletePolicyName => "SparePart.ProductWarningSettings.Delete";

    protected override async Task<System.Linq.IQueryable<ProductWarningSetting>> CreateFilteredQueryAsync(
        GetProductWarningSettingRequestDto input)
    {
        // WithDetailsAsync loads each setting together with its related data for the list; without
        // a product id, the settings of every product are returned.
        return (await _repository.WithDetailsAsync())
            .WhereIf(input.ProductId.HasValue, x => x.ProductId == input.ProductId.Value);
    }
}
