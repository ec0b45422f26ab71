/*
 * Returns a page of published store products with their inventory and their planned inbound and
 * outbound quantities. Extension item codes loaded for the "Store/InventoryEx" dictionary entry
 * drive filtering and sorting. The current page's ids then scope three follow-up lookups:
 * restorage-area stock warnings, and approved in-store and out-store form items. Those lookups set
 * IsWarning, InPlanQty and OutPlanQty on the paged entities before they are mapped to DTOs. When
 * two settings are both "是", items whose IsBackWarehouse flag is "否" first get that flag replaced
 * from the WBOM dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Extension.DataManager;
using Jalrinix.AbpFlowable.Application.Contracts;
using Jalrinix.SparePart.Account.Accounts;
using Jalrinix.SparePart.Inventories.Boms;
using Jalrinix.SparePart.Inventories.Boms.Services;
using Jalrinix.SparePart.Permissions;
using Jalrinix.SparePart.Products.ProductComponentRelations;
using Jalrinix.SparePart.Products.ProductRelations;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Sales.SalesRequests;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Store.InventoryInOut;
using Jalrinix.SparePart.StoreAreas;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreProductRecords;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.TenantManagement;

namespace Jalrinix.SparePart.Inventories;

[Authorize]
public partial class InventoryAppService:ApplicationService,IInventoryAppService
{
    /// <summary>
    /// 返回商品库存
    /// </summary>
    /// <param name="param"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<ProductInventoryDto>> GetProductInventoryList(QueryProductWithInventoryDto param)
    {
        var extendId = await DataDictionaryCache.GetDataId("Store","InventoryEx");
        // The cache key combines the extension id with the tenant name, so each tenant caches its
        // own item list.
        var extends = await extensionItemCache.GetOrAddAsync(extendId + _ApplicationInfoAccessor.TenantName + "_" +
            extendId, async () => await StoreProductExtendItemManager.FindForShowAsync(extendId));
        var properyKeys = extends.Select(x => x.Code).ToList();
        // Converts "|" to "#", the same separator passed to ResultWhere below.
        param.Sorting = param.Sorting?.Replace("|", "#");
        var setting = properyKeys.Join(param.Sorting ?? "");
        // Sorting is applied only when the resolved sort property is one of the extension codes.
        // Otherwise the query keeps its default order.
        var queryable = (await storeProductRepository.GetQueryableAsync()).Where(x => x.IsPublish)
            .ResultWhere(param.Filter, properyKeys, "#")
            .OrderByIf(properyKeys.Contains(setting.property), setting.property, setting.isAsc);
        // The total is counted before paging, so it covers every matching row, not just this page.
        long totalCount = queryable.LongCount();
        // With SkipCount 20 and MaxResultCount 10, rows 21 to 30 are returned. A MaxResultCount of
        // zero or less returns all rows.
        var queryResult = param.MaxResultCount>0? queryable.PageBy(param.SkipCount, param.MaxResultCount).ToList():queryable.ToList();
        // These ids limit the warning and form-item queries to products on the current page.
        List<Guid>? guids = new List<Guid>();
        foreach (var caseProduct in queryResult)
        {
            guids.Add(caseProduct.Id);
        }
        var specialInventoryData = await DataDictionaryManager.FindByEntryCodeAsync("STORE","SPECIALINVENTORY");
        var specialInventory = specialInventoryData.Value;
        if (specialInventory == "是")
        {
            var dataManager = await DataDictionaryCache.GetByCodeAsync("WBOM");
            var boms = await DataDictionaryItemCache.GetListByParentIdAsync(dataManager.Id);
            // ToDictionary throws if two WBOM items share the same Value1.
            var bomStr = boms.ToDictionary(k => k.Value1, v => v.Value);
            var bomAllSetting = await settingManager.GetByCodeAsync("BACKWAREHOUSE_BOMALL");
            var showBOM = bomAllSetting.Value;
            if (showBOM == "是")
            {
                // ToList makes a new list, but it holds the same entity instances, so the flag
                // changes still reach queryResult.
                queryResult.ToList().ForEach(x =>
                {
                    if (x.ExtraProperties.ContainsKey(ProductInventory.IsBackWarehouse))
                    {
                        if (((string)x.ExtraProperties[ProductInventory.IsBackWarehouse]) == "否")
                        {
                            if (x.ExtraProperties.ContainsKey("WarehouseModelId"))
                            {
                                // The indexer throws KeyNotFoundException if WarehouseModelId has
                                // no WBOM entry.
                                x.ExtraProperties[ProductInventory.IsBackWarehouse] =
                                    bomStr[(Guid)x.ExtraProperties["WarehouseModelId"]];
                            }
                        }
                    }
                });
            }
        }

        var stockWarningQueryable = (await stroeRoomWarningRepository.GetQueryableAsync());
        var stockWarnings = stockWarningQueryable?.Where(x => x.WarningType == StoreRoomWarningType.RestorageArea)
                                .Where(x => guids.Contains(x.ProductSkuId)).ToList();

        var storeFormItemQueryable = await storeFromItemRepository.GetQueryableAsync();
        var storeFormQueryable = await storeFromRepository.GetQueryableAsync();
        // Only items on forms with Approve status are joined, and the join projects back to the
        // form item itself.
        var queryReceiptable = storeFormItemQueryable.Where(x => x.Type == StoreFormItemType.InStore).Where(x => guids.Contains(x.ProductSkuId)).Join(storeFormQueryable.Where(x => x.Status == StoreFormStatus.Approve), x => x.StoreFormId, x => x.Id, (x, y) => x);
        // Sums BookingNum per SKU, and an item without BookingNum counts as 0. For example, values
        // of 5 and 3 give 8.
        var receipt = queryReceiptable?.GroupBy(x => x.ProductSkuId).Select(x => new { SkuId = x.Key, Sum = x.Sum(x => x.ExtraProperties.ContainsKey("BookingNum") ? Convert.ToInt32(x.ExtraProperties["BookingNum"]) : 0) }).ToDictionary(x => x.SkuId, x => x.Sum);
        var queryDeliveryable = storeFormItemQueryable.Where(x => x.Type == StoreFormItemType.OutStore).Where(x => guids.Contains(x.ProductSkuId)).Join(storeFormQueryable.Where(x => x.Status == StoreFormStatus.Approve), x => x.StoreFormId, x => x.Id, (x, y) => x);
        var delivery = queryDeliveryable?.GroupBy(x => x.ProductSkuId).Select(x => new { SkuId = x.Key, Sum = x.Sum(x => x.ExtraProperties.ContainsKey("BookingNum") ? Convert.ToInt32(x.ExtraProperties["BookingNum"]) : 0) }).ToDictionary(x => x.SkuId, x => x.Sum);
        foreach (var item in queryResult)
        {
            
            // If there are no warnings, IsWarning is not assigned and keeps whatever the entity
            // already holds.
            if (stockWarnings.IsNotNullOrEmpty())
            {
                // Any matching warning whose bounds exclude Qty sets the flag. For example,
                // FloorQty 10, LimitQty 100 and Qty 5 gives true.
                item.IsWarning = stockWarnings.Where(y => y.ProductSkuId == item.ProductSkuId)
                    .Any(x => item.Qty < x.FloorQty || item.Qty > x.LimitQty);
            }

            if (receipt.IsNotNullOrEmpty())
            {
                // When the dictionary has entries, a SKU without receipts gets 0. When it is
                // empty, InPlanQty is not assigned at all.
                item.InPlanQty = receipt.ContainsKey(item.ProductSkuId) ? receipt[item.ProductSkuId] : 0;
            }

            if (delivery.IsNotNullOrEmpty())
            {
                item.OutPlanQty = delivery.ContainsKey(item.ProductSkuId) ? delivery[item.ProductSkuId] : 0;
            }
        }
        return new PagedResultDto<ProductInventoryDto>(totalCount,_objectMapper.Map<List<StoreProductEntity>, List<ProductInventoryDto>>(queryResult));
    }
}
