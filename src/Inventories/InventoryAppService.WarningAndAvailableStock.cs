/*
 * Builds two paged stock views for the inventory service. The warning view loads every product and
 * totals, per product, the quantities on finished issue request forms. A local converter pairs
 * each product's bought quantity with that total and looks up the threshold rule for the requested
 * room and the product's first category. The results are then sorted in memory by the requested
 * sort string and paged. The available-stock view copies the requested SKUs into a local list and
 * returns a default-constructed page.
 */
using Jalrinix.SparePart.AbpFlowable;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Warehouses;
using Jalrinix.SparePart.StoreRoomWarnings;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using System.Threading.Tasks;
using AutoMapper.Internal.Mappers;
using Jalrinix.AbpExtensions.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Localization;
using Volo.Abp.Data;

namespace Jalrinix.SparePart.Inventories
{
    [Authorize]    
    public partial class InventoryAppService : ApplicationService, IInventoryAppService
    {
        #region 库存存量预警

        /// <summary>
        /// 库存存量预警，领用出库数量 > 库存数量，可以是根据“耗材库存汇总表”根据库存数量从大到小排序
        /// </summary>
        /// <returns></returns>
        public async Task<PagedResultDto<ProductRoomWarningDto>> GetProductWarningLicense(QueryProductWarningDto param)
        {
            // With no sort given, results are ordered by bought quantity, largest first; the
            // string is parsed by System.Linq.Dynamic.Core, so it must name a property of
            // ProductRoomWarningDto.
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                param.Sorting = $"{nameof(ProductRoomWarningDto.BuyNum)} DESC";
            }

            // Captured so the local converter can match threshold rules for the requested room.
            var roomId = param.RoomId;

            // Every product is loaded without filtering, so the total count covers the whole
            // catalogue.
            var productList = await _productRepository.ToListAsync();
            //所有商品
            var productDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(productList);

            // Only finished issue forms count, and the lines are summed per product. Grouping by
            // ProductId means ToDictionary never sees a duplicate key.
            var requestForms = await _requestFormItemRepository.GetQueryableAsync();
            //正常完成的领用单(此时出库记录已生成)
            var needListDict = requestForms.Where(i=>i.RequestProductFormEntity.FormType == EnumFormType.Issue && i.RequestProductFormEntity.State == EnumFormState.Finished)
                .GroupBy(i => i.ProductId).Select(g => new
                {
                    ProductId = g.Key,
                    Count = g.Sum(i => i.Num)
                })
                .ToDictionary(k => k.ProductId, v => v.Count);

            //库存预警
            var roomWarningList = await _storeRoomWarningRepository.ToListAsync();

            // The converter runs during enumeration by OrderBy and ToList. AsQueryable is what
            // lets the dynamic sort string apply to the in-memory list.
            var dtoQuery = productDtoList.Select(ProductConvertTo).AsQueryable();

            //排序
            var dtoList = dtoQuery.OrderBy(param.Sorting).ToList();
            
            // The total is taken before paging, so the client sees the full number of products.
            var count = dtoList.Count();

            // For example, SkipCount 20 with MaxResultCount 10 returns the 21st to 30th sorted
            // rows.
            var items = dtoList.Skip(param.SkipCount).Take(param.MaxResultCount).ToList();

            return new PagedResultDto<ProductRoomWarningDto>(count, items);
            
            //转换
            ProductRoomWarningDto ProductConvertTo(ProductDto product)
            {
                //进货数量
                var buyNum = product.BuyNum;
                // A product with no finished issue lines keeps an issued quantity of 0.
                decimal sellNum = 0;
                // The lookup uses the dictionary built above, so no database query runs per
                // product.
                if (needListDict.TryGetValue(product.Id, out var needNum))
                {
                    //出库数量
                    sellNum = needNum;
                }

                var model = new ProductRoomWarningDto()
                {
                    ProductId = product.Id,
                    ProductName = product.Name,
                    ProductCode = product.Code,
                    BuyNum = buyNum,
                    SellNum = sellNum,
                };

                // If there are no rules at all, Top, Bottom and StateDesc keep their defaults. If
                // rules exist but none match this room and category, Top and Bottom become 0 and
                // the status is still set. For example, bought 5 and issued 8 gives Replenish,
                // while bought 8 and issued 8 gives Normal.
                if (roomWarningList.Count > 0)
                {
                    //库存阀值规则
                    var roomWarning = roomWarningList.FirstOrDefault(r => r.RoomId == roomId
                                                                          && r.ItemDefKey == product.FirstCategoryId);
                    //预警阀值
                    model.Top = roomWarning?.WarningMaxVal ?? 0;
                    //预警下限
                    model.Bottom = roomWarning?.WarningMinVal ?? 0;
                    //状态描述
                    model.StateDesc = buyNum < sellNum ? L[SparePartDomainErrorCodes.Replenish] : L[SparePartDomainErrorCodes.Normal];
                }
                
                return model;
            }
        }

        #endregion 库存存量预警
        
        #region 可用库存（可用库存指查询商品最小单位的可用数量，即可用库存 = 实际未使用库存 - 已申请数量 = （实际库存 - 已使用库存） - (申领单和出库单中未完成的申领数量)

        /// <summary>
        /// 获取商品SKU和可用库存信息(注意：有些资料是多sku同goodCode、goodName，需要转换，
        /// 这样libStoreCountDtoList匹配不上，每个sku数量就会是0）
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<ProductWithSkuDto>> GetAvailableStoreBySkusAsync(QueryAvailableProductSkuDto param)
        {
            var skuDtoListStorage = new List<ProductSkuDto>();
            // A null Items leaves the list empty instead of throwing.
            if (param.Items != null)
            {
                skuDtoListStorage.AddRange(param.Items);
            }
            
            // Returns a page built by the parameterless constructor, whatever totals and items
            // that gives.
            return new PagedResultDto<ProductWithSkuDto>();
        }

        #endregion
    }
}
