/*
 * Background job that creates, updates or deletes stock warnings for a list of products. It loads
 * every SKU whose product id is in the args, groups them by product, and reads the warning
 * settings of each product that is still found. Each setting with a positive min or max limit is
 * matched to at most one stored warning by product and room. The resulting Level decides whether
 * that warning is inserted, updated or deleted. Tenant filtering is off for the whole run, so the
 * job reads across tenants, and a new warning takes its tenant from the product.
 */
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.ProductWarnings;
using Jalrinix.SparePart.Products.Products;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.Jobs;


/// <summary>
/// 商品预警生成
/// </summary>
public class ProductWarningGenerateJob : AsyncBackgroundJob<ProductWarningGenerateJobArgs>, ITransientDependency
{
    private readonly IProductWarningRepository _productWarningRepository;
    private readonly IRepository<ProductSku, Guid> _productSkuRepository;
    private readonly IRepository<StoreProductEntity, Guid> _storeProductEntityRepository;
    private readonly IProductWarningSettingRepository _productWarningSettingRepository;
    /// <summary>
    /// Used only to switch off the IMultiTenant filter inside ExecuteAsync.
    /// </summary>
    private readonly IDataFilter<IMultiTenant> _multiTenantDataFilter;

    public ProductWarningGenerateJob(
        ICurrentTenant currentTenant, IDataFilter<IMultiTenant> dataFilter,
        IProductWarningRepository productWarningRepository, IRepository<ProductSku, Guid> productSkuRepository,
        IRepository<StoreProductEntity, Guid> storeProductEntityRepository, IProductWarningSettingRepository productWarningSettingRepository)
    {
        CurrentTenant = currentTenant;
        _multiTenantDataFilter = dataFilter;

        _productWarningRepository = productWarningRepository;
        _productSkuRepository = productSkuRepository;
        _storeProductEntityRepository = storeProductEntityRepository;
        _productWarningSettingRepository = productWarningSettingRepository;
    }

    protected ICurrentTenant CurrentTenant { get; }

    /// <summary>
    /// Set from outside rather than by the constructor; it supplies the ids of newly created
    /// warnings.
    /// </summary>
    public IGuidGenerator GuidGenerator { get; set; }

    public override async Task ExecuteAsync(ProductWarningGenerateJobArgs args)
    {
        using (_multiTenantDataFilter.Disable())
        {
            // Products with no SKU form no group below, so their settings and warnings are left
            // untouched in this run.
            var productSkus = await _productSkuRepository.GetListAsync(x => args.ProductIds.Contains(x.ProductId));

            var productSkuGroupList = productSkus.GroupBy(x => x.ProductId);

            // A warning's stock is summed over the SKUs of its setting's room only. For example, SKUs
            // holding 3 and 5 in that room give 8; SKUs of other rooms count for their own rooms.
            // A setting with no room sums the SKUs of every room.
            foreach (var item in productSkuGroupList)
            {
                // A product id whose entity is not found is skipped, and any existing warnings for
                // it stay as they are.
                var product = await _storeProductEntityRepository.FindAsync(item.Key);
                if (product != null)
                {
                    var warningSettingList = await _productWarningSettingRepository.GetListAsync(x => x.ProductId == product.Id);

                    foreach (var warningSetting in warningSettingList)
                    {
                        // Settings with both limits at zero or below are skipped, so a stored
                        // warning for that product and room is then neither updated nor deleted.
                        if (warningSetting.MinLimit > 0 || warningSetting.MaxLimit > 0)
                        {
                            // 仓库ID为空表示不需要区分仓库
                            {
                                var productWarning = await _productWarningRepository.FindAsync(x => x.ProductId == product.Id && x.RoomId == warningSetting.RoomId);
                                if (productWarning == null)
                                {
                                    // The limits come from this setting (the product's own limits are
                                    // cleared on update) and the warning keeps the setting's room, so
                                    // that the lookup above finds it next time.
                                    productWarning = new ProductWarning(GuidGenerator.Create(), item.Key, product.ProductName, product.ProductCode, warningSetting.MaxLimit, warningSetting.MinLimit, item.Where(x => !warningSetting.RoomId.HasValue || x.RoomId == warningSetting.RoomId).Sum(x => x.Num), product.TenantId) { RoomId = warningSetting.RoomId };
                                    // Only a new warning whose level is not Passed is stored;
                                    // otherwise nothing is written.
                                    if (productWarning.Level != ProductWarningLevel.Passed)
                                    {
                                        await _productWarningRepository.InsertAsync(productWarning);
                                    }
                                }
                                else
                                {
                                    // The warning's own id is passed back in, so the stored row
                                    // keeps its identity.
                                    productWarning.Update(productWarning.Id, item.Key, product.ProductName, product.ProductCode, warningSetting.MaxLimit, warningSetting.MinLimit, item.Where(x => !warningSetting.RoomId.HasValue || x.RoomId == warningSetting.RoomId).Sum(x => x.Num));
                                    if (productWarning.Level != ProductWarningLevel.Passed)
                                    {
                                        await _productWarningRepository.UpdateAsync(productWarning);
                                    }
                                    else
                                    {
                                        // A warning that now reaches Passed is deleted rather than
                                        // kept with that level.
                                        await _productWarningRepository.DeleteAsync(productWarning);
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }
    }
}

public class ProductWarningGenerateJobArgs
{
    public ProductWarningGenerateJobArgs()
    {
        // Starts empty, so a job queued without ids matches no SKUs and changes nothing.
        this.ProductIds = new System.Collections.Generic.List<Guid>();
    }

    public List<Guid> ProductIds { get; set; }
}
