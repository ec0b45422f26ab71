/*
 * Lists request form lines, each joined with its form and its product, filtered and paged.
 * GetItemQueryAsync builds the join and applies every filter. GetRequestFormItemListAsync then
 * sorts and pages that query. GetRequestFormItemCountAsync counts the same query, so totals and
 * pages agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.RequestProductForms;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class RequestProductFormRepository : EfCoreRepository<SparePartDbContext, RequestProductFormEntity, Guid>, IRequestProductFormRepository
{
    public RequestProductFormRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    public async Task<List<RequestProductFormItemWithDetails>> GetRequestFormItemListAsync(
        string filter, Guid? requestProductFormId, Guid? productId, int? businessType,
        DateTime? planUseBeginTime, DateTime? planUseEndTime,
        string sorting, int skipCount, int maxResultCount)
    {
        var query = await GetItemQueryAsync(filter, requestProductFormId, productId, businessType, planUseBeginTime, planUseEndTime);
        // With no sorting, the newest form comes first and its lines go by id, which breaks ties
        // for paging. Otherwise the text is parsed by System.Linq.Dynamic.Core against
        // RequestProductFormItemWithDetails paths, such as "RequestProductForm.CreationTime desc".
        query = string.IsNullOrWhiteSpace(sorting)
            ? query.OrderByDescending(x => x.RequestProductForm.CreationTime).ThenBy(x => x.RequestProductFormItem.Id)
            : query.OrderBy(sorting);
        return await query.Skip(skipCount).Take(maxResultCount).ToListAsync();
    }

    public async Task<long> GetRequestFormItemCountAsync(
        string filter, Guid? requestProductFormId, Guid? productId, int? businessType,
        DateTime? planUseBeginTime, DateTime? planUseEndTime)
    {
        var query = await GetItemQueryAsync(filter, requestProductFormId, productId, businessType, planUseBeginTime, planUseEndTime);
        return await query.LongCountAsync();
    }

    private async Task<IQueryable<RequestProductFormItemWithDetails>> GetItemQueryAsync(
        string filter, Guid? requestProductFormId, Guid? productId, int? businessType,
        DateTime? planUseBeginTime, DateTime? planUseEndTime)
    {
        var dbContext = await GetDbContextAsync();
        // These are inner joins, so a line whose form or product row is not found is left out.
        // IgnoreAutoIncludes keeps the form's auto-included lines from being loaded again for
        // every row.
        var query =
            from item in dbContext.Set<RequestProductFormItemEntity>()
            join form in dbContext.Set<RequestProductFormEntity>().IgnoreAutoIncludes() on item.RequestProductFormId equals form.Id
            join product in dbContext.Set<StoreProductEntity>() on item.ProductId equals product.Id
            select new RequestProductFormItemWithDetails { RequestProductFormItem = item, RequestProductForm = form, Product = product };
        if (!string.IsNullOrWhiteSpace(filter))
        {
            // A substring of the product name or code, or of the form title or code, matches.
            query = query.Where(x => x.Product.ProductName.Contains(filter) || x.Product.ProductCode.Contains(filter)
                                     || x.RequestProductForm.Title.Contains(filter) || x.RequestProductForm.Code.Contains(filter));
        }
        if (requestProductFormId.HasValue) query = query.Where(x => x.RequestProductForm.Id == requestProductFormId);
        if (productId.HasValue) query = query.Where(x => x.RequestProductFormItem.ProductId == productId);
        if (businessType.HasValue) query = query.Where(x => x.RequestProductForm.BusinessType == businessType);
        // Both bounds are inclusive and are compared as given, with no rounding to the day, so an
        // end at 00:00 leaves out the rest of that day.
        if (planUseBeginTime.HasValue) query = query.Where(x => x.RequestProductForm.PlanUseTime >= planUseBeginTime);
        if (planUseEndTime.HasValue) query = query.Where(x => x.RequestProductForm.PlanUseTime <= planUseEndTime);
        return query;
    }
}
