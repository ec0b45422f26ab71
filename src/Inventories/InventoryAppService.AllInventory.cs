/*
 * Returns one page of products with their stock, filtered by the query parameters. The
 * comma-separated category ids are widened to every category whose code starts with a selected
 * category's code. One product query is then built with the optional filters and a five-day
 * work-order check. After counting and paging, it loads warnings for each product, SKUs with
 * positive quantity for the page's products, and all rooms, areas and categories, and passes these
 * to ToProductInventoryDto for each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;
using AutoMapper.Internal.Mappers;
using Jalrinix.SparePart.Products.Products;
using Extension.DataManager;
using Jalrinix.SparePart.Store;
using Volo.Abp.ObjectMapping;
using Jalrinix.SparePart.Products.ProductSkus;
using Volo.Abp.Application.Services;
using System.Linq.Expressions;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.SparePart.StoreFroms;


namespace Jalrinix.SparePart.Inventories
{
    /// <summary>
    /// 1出入库记录流水单
    /// </summary>
    public partial class InventoryAppService : ApplicationService, IInventoryAppService
    {
        public async Task<PagedResultDto<ProductInventoryDto>> AllInventoryAsync(QueryProductWithInventoryDto param)
        {
            #region 获取参数
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                // Default order when the caller sends no sort string.
                param.Sorting = "ProductName ASC";
            }


            //类型参数集合
            List<Guid>? cateIds = null;
            if (!param.CategoryIds.IsNullOrWhiteSpace())
            {
                // Empty entries such as those in "a,,b" are dropped, but any entry that is not a
                // GUID makes Guid.Parse throw a FormatException.
                cateIds = param.CategoryIds.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
            }

            //包含下级类型
            if (!cateIds.IsNullOrEmpty())
            {
                // A separate copy is filled, because adding to cateIds while the foreach walks it
                // would throw an InvalidOperationException.
                var listcateIds = cateIds.AsReadOnly().ToList();
                foreach (var item in cateIds)
                {
                    var category = await _categoryRepository.FindAsync(item);
                    if (category != null)
                    {
                        // The prefix match on Code returns the category itself and every category
                        // whose code extends it, so code "01" also pulls in "0102" and "010203".
                        // This runs one query for each selected id.
                        var category2 = await _categoryRepository.GetListAsync(x => x.Code.StartsWith(category.Code));

                        foreach (var item2 in category2.Select(x => x.Id))
                        {
                            // Keeps the widened list free of duplicates when selected categories
                            // overlap.
                            listcateIds.AddIfNotContains(item2);
                        }
                    }
                }

                cateIds = listcateIds;

            }
            //库存物资过滤
            List<Guid>? productIds = null;
            if (!param.ProductIds.IsNullOrWhiteSpace())
            {
                productIds = param.ProductIds.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(str => Guid.Parse(str)).ToList();
            }
            #endregion

            #region 构造查询	

            var query = await _productRepository.WithDetailsAsync(p => p.StoreRoomWarnings); ;
            query = query
                  .WhereIf(!param.Keyword.IsNullOrWhiteSpace(), f => f.ProductName.Contains(param.Keyword) || f.ProductCode.Contains(param.Keyword) || f.SpecificationName.Contains(param.Keyword))
                  .WhereIf(param.CategoryId != null, f => f.CategoryId == param.CategoryId)
                  .WhereIf(param.FactoryId != null, f => f.FactoryId == param.FactoryId)
                  .WhereIf(param.SupplierId != null, f => f.SupplierId == param.SupplierId)
                  .WhereIf(!cateIds.IsNullOrEmpty(), f => cateIds.Contains(f.CategoryId))
                  .WhereIf(!productIds.IsNullOrEmpty(), f => productIds.Contains(f.Id))
                  .WhereIf(param.RoomId != null, f => f.StoreRoomWarnings.Any(w => w.RoomId == param.RoomId))
                  .WhereIf(param.IsNeedScan != null, f => f.IsNeedScan == param.IsNeedScan.Value);
            // The cutoff is midnight today minus five days, and only items on work-order forms
            // count. The subquery is not run here; it becomes part of the product query.
            if (param.CheckState == CheckStateEnum.有近期作业单)
            {
                var checkProductIds = (await _storeFormItemRepository.GetQueryableAsync()).Where(i => i.CreationTime > DateTime.Now.Date.AddDays(-5)).Where(c => c.StoreForm.FormType == StoreFormTypeEnum.作业单).Select(i => i.ProductId);
                query = query.Where(p => checkProductIds.Contains(p.Id));
            }
            else
            if (param.CheckState == CheckStateEnum.无近期作业单)
            {
                var checkProductIds = (await _storeFormItemRepository.GetQueryableAsync()).Where(i => i.CreationTime > DateTime.Now.Date.AddDays(-5)).Where(c => c.StoreForm.FormType == StoreFormTypeEnum.作业单).Select(i => i.ProductId);
                // Same subquery, negated: products with no work-order item since the cutoff.
                query = query.Where(p => !checkProductIds.Contains(p.Id));
            }



            // Sorting is a Dynamic LINQ string such as "ProductName ASC". A property name the
            // entity lacks throws when the string is parsed.
            query = query.OrderBy(param.Sorting ?? nameof(StoreProductEntity.CreationTime));


            // The count is taken before PageBy, so totalCount is the full filtered total and not
            // the page size.
            var totalCount = await AsyncExecuter.CountAsync(query);
            query = query.IncludeDetails()
                         .PageBy(param);

            var entities = await AsyncExecuter.ToListAsync(query);
            var dic = new Dictionary<Guid, List<StoreRoomWarning>>();
            foreach (var item in entities)
            {
                // Issues one query for each product on the page.
                var warnings = await _storeRoomWarningRepository.GetListAsync(p => p.ProductId == item.Id);
                dic.Add(item.Id, warnings);
            }
            var allProductIds = entities.Select(p => p.Id).ToList();
            var skuQueryable = await _productSkuRepository.GetQueryableAsync();
            // ToList runs this synchronously. Only SKUs with Num above zero are kept, and only
            // those in the requested room when RoomId is set.
            var allSkuList = skuQueryable.WhereIf(param.RoomId != null, k => k.RoomId == param.RoomId).Where(k => allProductIds.Contains(k.ProductId) && k.Num > 0).ToList();
            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();
            var categories = await _categoryRepository.GetListAsync();

            // The rooms, areas and categories are loaded once above and shared by every row, so
            // building a DTO needs no further queries.
            var items = entities.Select(p => ToProductInventoryDto(p, dic, allSkuList, allRoomList, allShelfList, categories)).ToList();
            return new PagedResultDto<ProductInventoryDto>(totalCount, items);




            #endregion

        }


    }

}
