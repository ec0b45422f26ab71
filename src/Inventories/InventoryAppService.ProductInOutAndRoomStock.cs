/*
 * Builds per-product stock views for two query endpoints of the inventory application service,
 * without writing any data. Both methods first resolve the matching product ids from the product
 * repository and throw a user-friendly exception when none match. They then load the room, SKU and
 * shelf-area tables wholly into memory and map each matched product to a DTO. On that DTO, every
 * room carries its current, locked and limit quantities plus its SKU batches ordered by production
 * date, and the room quantities are summed onto the product. GetProductInventoryInOutList also
 * reads inventory movement records and, for each operation type group, reports a total plus the
 * latest record's quantity, operator and time. GetProductWithInventory takes room stock rows from
 * the warning repository grouped by product instead of the product's navigation collection, and
 * adds each shelf's area code to its SKUs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using AutoMapper.Internal.Mappers;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.Stores;
using Jalrinix.SparePart.Tenants;
using Jalrinix.SparePart.Users;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using SparePart.Core;
using SparePart.Domian.Enums;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Data;
using Volo.Abp.Guids;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Threading;
using Volo.Abp.TenantManagement;
using Volo.Abp.Timing;
using Volo.Abp.Users;
using Volo.Abp.Uow;
using Jalrinix.AbpExtensions.Core.Extensions;
using Jalrinix.Coder.Application.Contracts.Coder;
using Jalrinix.Coder.Application.Contracts.IServices;
using Jalrinix.Coder.Domain.Domain.Shared.Enum;
using Jalrinix.SparePart.AbpFlowable;
using Jalrinix.SparePart.Domain.Inv;
using Jalrinix.SparePart.Domain.Products.Sku;
using Jalrinix.SparePart.Domain.Shared.Store;
using Jalrinix.SparePart.Domain.StoreRooms;
using Jalrinix.SparePart.Domain.Warehouse;
using Jalrinix.SparePart.HuaweiOcr;
using Jalrinix.SparePart.Inventorys;
using Jalrinix.SparePart.Manager;
using Jalrinix.SparePart.Messages;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Products.Classify;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.Products.Dto;
using Jalrinix.SparePart.Project;
using Jalrinix.SparePart.StoreStatistics;
using Jalrinix.SparePart.StoreStatistics.Dto;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.SparePart.Wms.Operates;
using Microsoft.Extensions.Caching.Memory;
using Volo.Abp.Linq;
using Jalrinix.SparePart.Domain.Store;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Store.InventoryInOut;
using Extension.DataManager;
using Jalrinix.SparePart.Domain.Shared.CodeGenerator;
using Jalrinix.SparePart.Domain.Shared.Models;

namespace Jalrinix.SparePart.Inventories
{
    /// <summary>
    /// 库存服务
    /// 入库数量 Store_Inventory.OperateType in (1)
    /// 出库数量 Store_Inventory.OperateType in (2)
    /// 退库数量 Store_Inventory.OperateType in (3,4)
    /// 枸扣数量 Store_Inventory.OperateType in (6)
    /// 红冲数量 Store_Inventory.OperateType in (7)
    /// </summary>
    public partial class InventoryAppService : ApplicationService, IInventoryAppService
    {
        /// <summary>
        /// 根据产品id查询库存详情
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<List<ProductInventoryInOutDto>>
            GetProductInventoryInOutList(QueryProductInventoryInOutDto param)
        {
            // Each filter is applied only when its parameter is present, so with no product,
            // category or keyword every product id is returned. The keyword matches as a substring
            // against any of the listed text fields.
            var productIds = this._storeProductRepository
                .WhereIf(param.ProductId.HasValue, s => s.Id == param.ProductId)
                .WhereIf(param.CateId.HasValue, s => s.Classify.Id == param.CateId)
                .WhereIf(!string.IsNullOrWhiteSpace(param.KeyWord), s => s.Name.Contains(param.KeyWord)
                                                            || s.BarCode.Contains(param.KeyWord)
                                                            || s.ManufacturerPartNumber.Contains(param.KeyWord)
                                                            || s.Manufacturer.Contains(param.KeyWord)
                                                            || s.Mode.Contains(param.KeyWord)
                                                            || s.Name.Contains(param.KeyWord)
                                                            || s.Nameplate.Contains(param.KeyWord)
                                                            || s.SubstituteModel.Contains(param.KeyWord)
                                                            || s.KeyWord.Contains(param.KeyWord)).Select(s => s.Id)
                .ToList();
            // Stops before any table is loaded, so the mapping below never runs over an empty
            // product set.
            if (!productIds.Any())
                throw new UserFriendlyException("未找到物品种类!");

            // Only the ProductId filter is applied here, not category or keyword, so when
            // ProductId is absent this covers every product. The movement records loaded below are
            // therefore a superset of what the matched products need, and they are narrowed per
            // product later by dto.Id.
            var allProductIds = this._storeProductRepository
                .WhereIf(param.ProductId.HasValue, s => s.Id == param.ProductId)
                .Select(s => s.Id)
                .ToList();
            // Filtered only by CateId. When it is set, a product whose mapped CategoryId differs
            // from it gets a null CategoryCode; when it is absent, all categories are loaded.
            var categories = _categoryRepository.WhereIf(param.CateId.HasValue, s => s.Id == param.CateId).ToList();
            // Rooms, SKUs and shelf areas are loaded in full, so every name and SKU lookup below
            // is an in-memory scan instead of a per-product query.
            var allRoomList = this._storeRoomRepository.ToList();

            var allSkuList = this._skuRepository.ToList();
            var allShelfList = this._storeRoomAreaRepository.ToList();
            // Holds every movement type for the products in allProductIds; the per-type lists
            // below are all cut from this one in-memory set.
            var inventoryList = this._storeInventoryRepository
                .Where(s => allProductIds.Contains(s.ProductId))
                .ToList();

            // The per-product projection is deferred and only executes when dtos.ToList() runs at
            // the end of the method.
            var dtos = (await this._storeProductRepository
                    .Where(s => productIds.Contains(s.Id))
                    .ToListAsync())
                .Select(p =>
                {
                    var dto = ObjectMapper.Map<StoreProductEntity, ProductInventoryInOutDto>(p);
                    dto.CategoryCode = categories.FirstOrDefault(x => x.Id == dto.CategoryId)?.Code;
                    // Uses the product's StoreRoomWarnings collection; if it is null, RoomList
                    // stays null and the sums below fall back to zero. A RoomId parameter keeps
                    // only that room.
                    dto.RoomList = p.StoreRoomWarnings?.WhereIf(param.RoomId.HasValue,
                            w => w.RoomId == param.RoomId)
                        .Select(w =>
                        {
                            // RoomName is null when the room id is not present in the loaded room
                            // list.
                            var roomDto = new StoreRoomWarningDto
                            {
                                RoomId = w.RoomId,
                                RoomName = allRoomList.FirstOrDefault(r => r.Id == w.RoomId)?.RoomName,
                                CurrentNum = w.CurrentNum,
                                LockNum = w.LockNum,
                                MaxLimit = w.MaxLimit,
                                MinLimit = w.MinLimit,
                            };

                            // SKUs must match both the room and the product. ShelfName is an empty
                            // string when the SKU has no shelf. The ascending sort puts the
                            // earliest produced batch first.
                            roomDto.SkuList = allSkuList
                                .Where(k => k.RoomId == w.RoomId && k.ProductId == w.ProductId)
                                .Select(k => new SkuDto
                                {
                                    Id = k.Id,
                                    ProductId = k.ProductId,
                                    Num = k.Num,
                                    RoomId = roomDto.RoomId,
                                    RoomName = roomDto.RoomName,
                                    ShelfId = k.ShelfId,
                                    ShelfName = k.ShelfId == null ? "" : allShelfList.GetRoomAreaName(k.ShelfId.Value),
                                    ProductionDate = k.ProductionDate,
                                    ProductionInDate = k.ProductionInDate,
                                    CreationTime = k.CreationTime
                                })
                                .OrderBy(k => k.ProductionDate)
                                .ToList();

                            return roomDto;
                        })
                        .ToList();
                    // Totals across the rooms kept in RoomList, so a RoomId filter also narrows
                    // these totals. For example, room A with 5 current and 1 locked plus room B
                    // with 3 and 0 gives CurrentNum 8 and LockNum 1.
                    dto.CurrentNum = dto.RoomList?.Sum(s => s.CurrentNum) ?? decimal.Zero;
                    dto.LockNum = dto.RoomList?.Sum(s => s.LockNum) ?? decimal.Zero;
                    // Sorted newest first so that index 0 is the latest inbound record. For
                    // example, 10 units on day 1 and 4 units on day 3 give InNum 14, InNumLast 4
                    // and InDateTime day 3.
                    List<InventoryEntity>? inInventoryList = inventoryList.Where(s =>
                        s.ProductId == dto.Id && s.OperateType == InventoryOperateTypeEnum.入库
                    ).OrderByDescending(s => s.OperationTime).ToList();

                    // With no matching records the In fields are left at whatever the mapper
                    // produced; the same applies to each block below.
                    if (inInventoryList.Count > 0)
                    {
                        dto.InNum = inInventoryList?.Sum(s => s.Num) ?? decimal.Zero;
                        dto.InNumLast = inInventoryList[0].Num;
                        dto.InUserName = inInventoryList[0].OperatorName;
                        dto.InDateTime = inInventoryList[0].OperationTime;
                    }

                    // Outbound records feed the Out fields in the same way: total, plus quantity,
                    // operator and time of the newest record.
                    List<InventoryEntity>? outInventoryList = inventoryList.Where(s =>
                        s.ProductId == dto.Id && s.OperateType == InventoryOperateTypeEnum.出库
                    ).OrderByDescending(s => s.OperationTime).ToList();

                    if (outInventoryList.Count > 0)
                    {
                        dto.OutNum = outInventoryList?.Sum(s => s.Num) ?? decimal.Zero;
                        dto.OutNumLast = outInventoryList[0].Num;
                        dto.OutUserName = outInventoryList[0].OperatorName;
                        dto.OutDateTime = outInventoryList[0].OperationTime;
                    }

                    // Returns combine two operation types, 归还入库 and 确认退库, into a single total and
                    // a single latest record.
                    List<InventoryEntity>? checkInventoryList = inventoryList.Where(s =>
                        s.ProductId == dto.Id &&
                        (s.OperateType == InventoryOperateTypeEnum.归还入库 ||
                         s.OperateType == InventoryOperateTypeEnum.确认退库)
                    ).OrderByDescending(s => s.OperationTime).ToList();

                    // CheckNumLast and CheckDateTime come from whichever of the two return types
                    // has the newest operation time.
                    if (checkInventoryList.Count > 0)
                    {
                        dto.CheckNum = checkInventoryList?.Sum(s => s.Num) ?? decimal.Zero;
                        dto.CheckNumLast = checkInventoryList[0].Num;
                        dto.CheckUserName = checkInventoryList[0].OperatorName;
                        dto.CheckDateTime = checkInventoryList[0].OperationTime;
                    }

                    // 枸扣 records fill the Red variants of the inbound fields, kept separate from
                    // InNum.
                    List<InventoryEntity>? inRedInventoryList = inventoryList.Where(s =>
                        s.ProductId == dto.Id && s.OperateType == InventoryOperateTypeEnum.枸扣
                    ).OrderByDescending(s => s.OperationTime).ToList();

                    if (inRedInventoryList.Count > 0)
                    {
                        dto.InNumRed = inRedInventoryList?.Sum(s => s.Num) ?? decimal.Zero;
                        dto.InNumLastRed = inRedInventoryList[0].Num;
                        dto.InUserNameRed = inRedInventoryList[0].OperatorName;
                        dto.InDateTimeRed = inRedInventoryList[0].OperationTime;
                    }

                    // 红冲 records fill the Red variants of the outbound fields, kept separate from
                    // OutNum.
                    List<InventoryEntity>? outRedInventoryList = inventoryList.Where(s =>
                        s.ProductId == dto.Id && s.OperateType == InventoryOperateTypeEnum.红冲
                    ).OrderByDescending(s => s.OperationTime).ToList();

                    if (outRedInventoryList.Count > 0)
                    {
                        dto.OutNumRed = outRedInventoryList?.Sum(s => s.Num) ?? decimal.Zero;
                        dto.OutNumLastRed = outRedInventoryList[0].Num;
                        dto.OutUserNameRed = outRedInventoryList[0].OperatorName;
                        dto.OutDateTimeRed = outRedInventoryList[0].OperationTime;
                    }

                    return dto;
                });

            // Materializes the deferred projection, which is where every per-product lookup above
            // actually executes.
            return dtos.ToList();
        }

        /// <summary>
        /// 根据产品查询产品
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<List<ProductInventoryDto>> GetProductWithInventory(QueryProductWithInventoryDto param)
        {
            // Same product filter as the in/out list: each condition applies only when given, and
            // the keyword is matched as a substring across the text fields.
            var productIds = this._storeProductRepository
                .WhereIf(param.ProductId.HasValue, s => s.Id == param.ProductId)
                .WhereIf(param.CateId.HasValue, s => s.Classify.Id == param.CateId)
                .WhereIf(!string.IsNullOrWhiteSpace(param.KeyWord), s => s.Name.Contains(param.KeyWord)
                                                                         || s.BarCode.Contains(param.KeyWord)
                                                                         || s.ManufacturerPartNumber.Contains(
                                                                             param.KeyWord)
                                                                         || s.Manufacturer.Contains(param.KeyWord)
                                                                         || s.Mode.Contains(param.KeyWord)
                                                                         || s.Name.Contains(param.KeyWord)
                                                                         || s.Nameplate.Contains(param.KeyWord)
                                                                         || s.SubstituteModel.Contains(param.KeyWord)
                                                                         || s.KeyWord.Contains(param.KeyWord))
                .Select(s => s.Id)
                .ToList();

            // Thrown before the category, stock and SKU data are loaded when nothing matches.
            if (!productIds.Any())
                throw new UserFriendlyException("未找到物品种类!");

            // A ProductId overrides CateId here, and the keyword is not applied. The categories
            // resolved are therefore those of the requested product, of the requested category, or
            // of all products when neither is given.
            var cateIds = this._storeProductRepository
                .WhereIf(param.ProductId.HasValue, s => s.Id == param.ProductId)
                .WhereIf(!param.ProductId.HasValue && param.CateId.HasValue, s => s.Classify.Id == param.CateId)
                .Select(s => s.Classify.Id)
                .Distinct().ToList();

            // Uses the same ProductId-over-CateId rule without the keyword, so this id set can be
            // wider than productIds. It bounds which room stock rows are read.
            var allProductIds = this._storeProductRepository
                .WhereIf(param.ProductId.HasValue, s => s.Id == param.ProductId)
                .WhereIf(!param.ProductId.HasValue && param.CateId.HasValue, s => s.Classify.Id == param.CateId)
                .Select(s => s.Id)
                .ToList();

            // Only categories referenced by the products above are loaded for the CategoryCode
            // lookup.
            var categories = _categoryRepository.Where(s => cateIds.Contains(s.Id)).ToList();
            // Room stock rows are keyed by product id, so each product's rooms are found with one
            // dictionary lookup instead of a scan.
            var dic = _storeRoomWarningRepository
                .Where(s => allProductIds.Contains(s.ProductId))
                .GroupBy(s => s.ProductId)
                .ToDictionary(s => s.Key, v => v.ToList());
            var allRoomList = this._storeRoomRepository.ToList();

            var allSkuList = this._skuRepository.ToList();
            var allShelfList = this._storeRoomAreaRepository.ToList();
            var dtos = (await this._storeProductRepository.Where(s => productIds.Contains(s.Id))
                    .ToListAsync())
                .Select(p =>
                {
                    var dto = ObjectMapper.Map<StoreProductEntity, ProductInventoryDto>(p);
                    dto.CategoryCode = categories.FirstOrDefault(x => x.Id == dto.CategoryId)?.Code;
                    // GetValueOrDefault yields null for a product with no stock rows, so RoomList
                    // stays null and both sums below become zero. A RoomId parameter keeps only
                    // that room.
                    dto.RoomList = dic.GetValueOrDefault(p.Id)?.WhereIf(param.RoomId.HasValue,
                            w => w.RoomId == param.RoomId)
                        .Select(w =>
                        {
                            // RoomName is null when the room id is not present in the loaded room
                            // list.
                            var roomDto = new StoreRoomWarningDto
                            {
                                RoomId = w.RoomId,
                                RoomName = allRoomList.FirstOrDefault(r => r.Id == w.RoomId)?.RoomName,
                                CurrentNum = w.CurrentNum,
                                LockNum = w.LockNum,
                                MaxLimit = w.MaxLimit,
                                MinLimit = w.MinLimit,
                            };

                            // Same SKU matching and ordering as the in/out list, plus GroupNo.
                            // GroupNo is an empty string when there is no shelf, and null when the
                            // shelf id is not present in the loaded areas.
                            roomDto.SkuList = allSkuList.Where(k => k.RoomId == w.RoomId && k.ProductId == w.ProductId)
                                .Select(k => new SkuDto
                                {
                                    Id = k.Id,
                                    ProductId = k.ProductId,
                                    Num = k.Num,
                                    RoomId = roomDto.RoomId,
                                    RoomName = roomDto.RoomName,
                                    ShelfId = k.ShelfId,
                                    ShelfName = k.ShelfId == null ? "" : allShelfList.GetRoomAreaName(k.ShelfId.Value),
                                    GroupNo = k.ShelfId == null
                                        ? ""
                                        : allShelfList.FirstOrDefault(x => x.Id == k.ShelfId.Value)?.AreaCode,
                                    ProductionDate = k.ProductionDate,
                                    ProductionInDate = k.ProductionInDate,
                                    CreationTime = k.CreationTime
                                })
                                .OrderBy(k => k.ProductionDate)
                                .ToList();

                            return roomDto;
                        })
                        .ToList();
                    // Sums the quantities of the rooms kept after the RoomId filter, defaulting to
                    // zero when RoomList is null.
                    dto.CurrentNum = dto.RoomList?.Sum(s => s.CurrentNum) ?? decimal.Zero;
                    dto.LockNum = dto.RoomList?.Sum(s => s.LockNum) ?? decimal.Zero;

                    return dto;
                });

            // Executes the deferred per-product projection and returns one DTO per matched
            // product.
            return dtos.ToList();
        }
    }
}
