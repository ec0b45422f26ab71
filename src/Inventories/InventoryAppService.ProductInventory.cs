/*
 * Returns one page of products with their SKUs, using the request's keyword, category, supplier,
 * factory, room, scan and stock-check filters. The product query is built and sorted. It is then
 * counted for the total and cut to one page. Only after that are the SKUs for that page's products
 * loaded, along with every store room and room area, into the instance fields allSkuList,
 * allRoomList and allShelfList. These are all set before the products are mapped to DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.StoreRooms;
using AutoMapper.Internal.Mappers;
using Jalrinix.SparePart.Products.Products;
using AutoMapper.Execution;
using Volo.Abp.ObjectMapping;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Force.DeepCloner;
using Jalrinix.AbpExtensions.Core.ExtensionMethods;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreRoomWarnings;
using Volo.Abp.Application;
using Volo.Abp.Domain.Entities;
using Microsoft.Extensions.Localization;
using System.Linq.Dynamic.Core;
using Volo.Abp.Uow;
using Jalrinix.SparePart.Products.SupplierCategories;
using Jalrinix.SparePart.Products.Suppliers;
using Jalrinix.SparePart.Products.Categories;
using Jalrinix.SparePart.StoreFroms;
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography;
using Volo.Abp.BlobStoring;
using CsvHelper.Configuration;
using CsvHelper;
using CsvHelper.TypeConversion;

namespace Jalrinix.SparePart.Inventories;
[Authorize]
public partial class InventoryAppService : ApplicationService, IInventoryAppService
{
    /// <summary>
    /// 查询门店的相关出入库数据
    /// </summary>
    /// <returns></returns>
    public async Task<PagedResultDto<ProductWithSkuDto>> GetProductInventoryAsync(QueryProductWithInventoryDto param)
    {
        // Dynamic OrderBy needs a sort string, so an empty one falls back to ProductName
        // ascending.
        if (param.Sorting.IsNullOrWhiteSpace())
        {
            param.Sorting = $"{nameof(StoreProductEntity.ProductName)} ASC";
        }
        List<Guid>? cateIds = null;
        if (!param.CategoryIds.IsNullOrWhiteSpace())
        {
            // Input such as "a,,b" yields two ids because empty entries are dropped; a malformed
            // entry makes Guid.Parse throw a FormatException.
            cateIds = param.CategoryIds.Split(",", StringSplitOptions.RemoveEmptyEntries)
                .Select(str => Guid.Parse(str))
                .ToList();
        }
        List<Guid>? productIds = null;
        if (!param.ProductIds.IsNullOrWhiteSpace())
        {
            productIds = param.ProductIds.Split(",", StringSplitOptions.RemoveEmptyEntries)
                .Select(str => Guid.Parse(str))
                .ToList();
        }
        // Each WhereIf adds its filter only when its condition holds. The room filter keeps
        // products that have a warning record in that room with CurrentNum above zero.
        var queryable = (await _productRepository.GetQueryableAsync())
            .WhereIf(!param.Keyword.IsNullOrWhiteSpace(), f =>
               f.ProductName.Contains(param.Keyword) ||
               f.ProductCode.Contains(param.Keyword) ||
               f.SpecificationName.Contains(param.Keyword))
            .WhereIf(param.CategoryId != null, f => f.CategoryId == param.CategoryId)
            .WhereIf(param.FactoryId != null, f => f.FactoryId == param.FactoryId)
            .WhereIf(param.SupplierId != null, f => f.SupplierId == param.SupplierId)
            .WhereIf(cateIds?.Count > 0, f => cateIds.Contains(f.CategoryId))
            .WhereIf(productIds?.Count > 0, f => productIds.Contains(f.Id))
            .WhereIf(param.RoomId != null, f=>f.StoreRoomWarnings.Any(w=>w.CurrentNum>0&&w.RoomId==param.RoomId))
            .WhereIf(param.IsNeedScan!=null,f=>f.IsNeedScan==param.IsNeedScan.Value);
        
        //盘点状态查询没有盘点过的商品
        if (param.CheckState == CheckStateEnum.UnChecked)
        {
            // Products count as checked if they appear on a Check form item created after midnight
            // five days ago; on the 10th, the cutoff is the 5th at 00:00. With no ToList, the
            // subquery stays an IQueryable and composes into the main query.
            var formItemQuery = await _storeFormItemRepository.GetQueryableAsync();
            var checkedProductIds = formItemQuery.Where(i=>i.CreationTime>DateTime.Now.Date.AddDays(-5))
                .Where(c=>c.StoreForm.FormType==StoreFormTypeEnum.Check)
                .Select(i=>i.ProductId);
            queryable = queryable.Where(p => !checkedProductIds.Contains(p.Id));
        }
        //按盘点状态查询已经盘点过的商品
        else if (param.CheckState == CheckStateEnum.Checked)
        {
            // This builds the same five-day subquery as the unchecked branch, but keeps only
            // products that are in it.
            var formItemQuery = await _storeFormItemRepository.GetQueryableAsync();
            var checkedProductIds = formItemQuery.Where(i => i.CreationTime > DateTime.Now.Date.AddDays(-5))
                .Where(c => c.StoreForm.FormType == StoreFormTypeEnum.Check)
                .Select(i => i.ProductId);
            queryable = queryable.Where(p => checkedProductIds.Contains(p.Id));
        }

        // Sorting is applied before counting and paging so that each page is cut from one fixed
        // order.
        queryable = queryable.OrderBy(param.Sorting);
        
        // Execute the query
        var totalCount = await AsyncExecuter.CountAsync(queryable);
        // The total is counted before PageBy, so it covers every match and not just this page.
        queryable = queryable
            .PageBy(param);
        List<StoreProductEntity> items = await AsyncExecuter.ToListAsync(queryable);
        
        //商品的所有Id
        var allProductIds = items.Select(p=>p.Id).ToList();
        // SKUs are limited to this page's products, and to a single room when RoomId is given.
        var skuQueryable = (await _productSkuRepository.GetQueryableAsync())
            .WhereIf(param.RoomId != null,k=>k.RoomId==param.RoomId)  //是否需要一个库房的Sku,按需求查不同的Sku个数
            .Where(k=>allProductIds.Contains(k.ProductId));
        allSkuList=skuQueryable.ToList();


        // Rooms and room areas are loaded in full, with no filter.
        allRoomList = await _storeRoomRepository.GetListAsync();
        allShelfList=await _storeRoomAreaRepository.GetListAsync();
        // This mapping runs after the three fields above are assigned.
        var dtoItems = items.Select(ToProductWithSkuDto).ToList();
        return new PagedResultDto<ProductWithSkuDto>(totalCount, dtoItems);
    }
}
