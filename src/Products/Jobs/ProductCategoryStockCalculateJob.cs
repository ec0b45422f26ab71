/*
 * Background job that recalculates category stock for one form. The args carry a tenant and a form
 * id, and ExecuteAsync switches to that tenant before passing the form id to the stock manager, so
 * the manager's queries run under the queued tenant.
 */
using Jalrinix.SparePart.Products.ProductCategories;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.Jobs;

/// <summary>
/// 商品类目库存计算
/// </summary>
public class ProductCategoryStockCalculateJob : AsyncBackgroundJob<ProductCategoryStockCalculateJobArgs>, ITransientDependency
{
    public ProductCategoryStockCalculateJob(ICurrentTenant currentTenant, IProductCategoryStockManager productCategoryStockManager)
    {
        CurrentTenant = currentTenant;
        ProductCategoryStockManager= productCategoryStockManager;
    }

    protected ICurrentTenant CurrentTenant { get; }
    protected IProductCategoryStockManager ProductCategoryStockManager { get; }

    public override async Task ExecuteAsync(ProductCategoryStockCalculateJobArgs args)
    {
        // The using scope puts the previous tenant back once the calculation finishes or throws.
        using (CurrentTenant.Change(args.TenantId))
        {
            await this.ProductCategoryStockManager.CalculateStockByFormIdAsync(args.FormId);
        }
    }
}


public class ProductCategoryStockCalculateJobArgs
{
    /// <summary>
    /// A null value makes Change switch to the host context, outside any tenant.
    /// </summary>
    public System.Guid? TenantId { get; set; }

    public System.Guid FormId { get; set; }
}
