/*
 * Records a stock receipt into one room. The input lines are checked first, then an in-store form
 * is built and each line is merged with a matching line that the same operator put in on the same
 * day. The form's lines carry the merged totals, while stock, room counts, inventory records and
 * operation records use the quantities given in this call. Each line then creates a product SKU or
 * adds to the existing SKU for its product, production date, room and shelf, and the form, new
 * room-count rows and both record lists are inserted last. The first invalid line, or a merged
 * total that the stock cannot cover, throws a user-friendly warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpExtensions.Core;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.SparePartOperateRecords;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Jalrinix.SparePart.StoreForms;

// InStoreAsync; src/Store/InStoreAppService.cs holds another version of this class, kept out of the build.
public partial class InStoreAppService
{
    /// <summary>
    /// 创建入库单
    /// </summary>
    [HttpPost]
    public async Task<Guid> InStoreAsync(CreateInStoreFormDto input)
    {
        #region 入参校验

        // 产品数量不能等于 0
        var numZeroItem = input.Items.FirstOrDefault(i => i.Num == 0);
        // A quantity of 0 is refused. A negative quantity passes this check but is never merged
        // below, because merging takes only lines above 0.
        if (numZeroItem != null)
        {
            throw new UserFriendlyException("入库的产品数量不能为 0！", null, null, null, LogLevel.Warning);
        }

        // 产品 id 不能为空
        var proIdNullItem = input.Items.FirstOrDefault(i => i.ProductId == Guid.Empty);
        if (proIdNullItem != null)
        {
            throw new UserFriendlyException("入库的产品 id 不能为空！", null, null, null, LogLevel.Warning);
        }

        // 仓库不存在
        var storeRoom = await _storeRoomRepository.FindAsync(s => s.Id == input.RoomId);
        // An unknown room id stops the receipt before anything is read or written for its lines.
        if (storeRoom == null)
        {
            throw new UserFriendlyException($"id为：{input.RoomId}的仓库不存在！", null, null, null, LogLevel.Warning);
        }

        // 库区不能为空
        var shelfids = input.Items.Select(i => i.ShelfId).ToList();

        // 检查是否存在空id
        if (shelfids.Any(id => id == Guid.Empty))
        {
            throw new UserFriendlyException("不能存在空ID。", null, null, null, LogLevel.Warning);
        }
        // ShelfId is nullable on input lines. A null shelf is refused here, so the later steps can
        // rely on every line having a shelf.
        if (shelfids.Any(id => id == null))
        {
            throw new UserFriendlyException("不能存在空ID。", null, null, null, LogLevel.Warning);
        }
        if (shelfids.All(id => id == null))
        {
            throw new UserFriendlyException("入库的货架不能为空！", null, null, null, LogLevel.Warning);
        }

        if (shelfids.Any(id => id != null))
        {
            // The areas for all lines are loaded in one query and matched to each line in memory
            // below.
            var areaQueryable = await _storeRoomAreaRepository.GetQueryableAsync();
            var allExistAreaList = areaQueryable
                .Where(a => shelfids.Contains(a.Id)).ToList();

            var exists = shelfids.Contains(Guid.Empty);
            if (exists)
            {
                throw new UserFriendlyException("不能存在空ID。", null, null, null, LogLevel.Warning);
            }

            // Each line's shelf must be an existing area that belongs to input.RoomId. A shelf
            // from another room is refused with both ids in the message.
            foreach (var shelf in input.Items)
            {
                // 传入的仓库或货架与数据库实际存在的不一致
                if (allExistAreaList.Count == 0)
                {
                    throw new UserFriendlyException("入库的货架不存在！", null, null, null, LogLevel.Warning);
                }

                var dbStoreRoomArea = allExistAreaList.FirstOrDefault(a => a.Id == shelf.ShelfId);

                if (dbStoreRoomArea == null)
                {
                    throw new UserFriendlyException("仓库货架不存在！", null, null, null, LogLevel.Warning);
                }

                if (dbStoreRoomArea.RoomId != input.RoomId)
                {
                    throw new UserFriendlyException($"仓库货架和仓库不一致：【RoomId：{input.RoomId}】【ShelfId：{shelf.ShelfId}】！", null, null, null, LogLevel.Warning);
                }
            }
            input.Items.ForEach(item => shelfids.Add(item.ShelfId));
        }

        #endregion

        #region 核算方式

        // The signed-in user's details supply the operator id and name when the input gives none.
        // With no signed-in user, Guid.Empty is passed.
        var currentUser = await _hdUserAppService.GetUserDetailAsyncByUserId(CurrentUser.Id.GetValueOrDefault());
        // When the type, form date or operation time is not set, the form falls back to an
        // in-store form and the clock's current time. The date part of FormDate also decides which
        // earlier forms are merged with.
        var newStoreForm = new StoreFormEntity()
        {
            TenantId = CurrentTenant.Id,
            FormType = (StoreFormOperateTypeEnum)(input.FormType ?? (int)StoreFormOperateTypeEnum.In),
            StoreName = input.StoreName,
            StartDate = input.StartDate,
            Review = input.Review,
            StoreFormRemark = input.StoreFormRemark,
            FormDate = input.FormDate ?? Clock.Now,
            FormNo = input.FormNo,
            Batch = input.Batch,
            OperatorId = input.OperatorId ?? currentUser?.Id,
            OperatorName = input.OperatorName ?? currentUser?.Name,
            OperationTime = input.OperationTime ?? Clock.Now,
            UserId = CurrentUser.Id, // null for a caller without a signed-in user
            FormBusinessType = input.FormBusinessType,
            StockCheckFormId = input.StockCheckFormId,
            IsFinished = input.IsFinished,
            IsOperatingSystemOfWms = input.IsOperatingSystemOfWms,
            RequestFormId = input.RequestFormId,
        };

        #endregion

        #region 入库合单

        // The quantities put in now; merging below raises a line to the day's total, which the stock must not count twice.
        var inNums = input.Items.Select(i => i.Num).ToList();

        // Finds the earlier in-store forms of the same operator on the same calendar day as
        // FormDate. For example, with no FormDate given, the same operator's in-store forms of the
        // current day are found.
        var allStoreFormQueryable = await _storeFormRepository.GetQueryableAsync();
        var allExistFormIds = allStoreFormQueryable
            .Where(f => f.FormType == StoreFormOperateTypeEnum.In && f.FormDate.Date == newStoreForm.FormDate.Date
            && f.OperatorId == newStoreForm.OperatorId)
            .Select(f => f.Id)
            .ToList();

        if (allExistFormIds.IsNotNullOrEmpty())
        {
            List<StoreFormItemEntity> allExistFormItems;
            // ToList runs inside this block, so the lines of those forms are loaded even when they
            // are soft-deleted.
            using (_dataFilter.Disable<ISoftDelete>())
            {
                allExistFormItems = allStoreFormQueryable
                    .Where(f => allExistFormIds.Contains(f.Id))
                    .SelectMany(f => f.StoreFormItems)
                    .ToList();
            }

            // A new line is merged only if an earlier line has the same product, shelf and
            // production date and the new quantity is above 0.
            var sameItems = (from a in input.Items
                             from b in allExistFormItems
                             where a.ProductId == b.ProductId && a.ShelfId == b.ShelfId && a.ProductionDate == b.ProductionDate && a.Num > 0
                             select a).Distinct().ToList(); // a line matching two earlier lines is merged once

            // 入库产品数量加上入库记录中的产品数量
            // The newest earlier line already holds the day's total, so it alone is added.
            foreach (var item in sameItems)
            {
                item.Num += allExistFormItems.Where(
                        i => i.ProductId == item.ProductId && i.ShelfId == item.ShelfId && i.ProductionDate == item.ProductionDate)
                    .MaxBy(i => i.Id).Num;
            }

            // 扣库存
            var needDelPros = sameItems.Where(i => i.Num < 0).ToList();
            // A merged total can be negative only when the earlier line's quantity was negative.
            // Such a total is taken out of this room's SKU with the same product, production date
            // and shelf.
            if (needDelPros.IsNotNullOrEmpty())
            {
                foreach (var delItem in needDelPros)
                {
                    if (delItem.ShelfId == null)
                    {
                        throw new UserFriendlyException("出库的货架不能为空！", null, null, null, LogLevel.Warning);
                    }

                    var skuQueryable = await _productSkuRepository.GetQueryableAsync();
                    var productSku = skuQueryable.FirstOrDefault(p =>
                        p.ProductId == delItem.ProductId && p.ProductionDate == delItem.ProductionDate
                                                         && p.RoomId == input.RoomId && p.ShelfId == delItem.ShelfId);

                    if (productSku == null)
                    {
                        var itemProName = (await _productRepository.FindAsync(delItem.ProductId))?.ProductName;
                        sameItems.Remove(delItem);
                        throw new UserFriendlyException($"该产品：{itemProName}库存不足，更新入库失败！", null, null, null, LogLevel.Warning);
                    }

                    // The SKU must hold at least the size of the negative total. Example: a total
                    // of -3 against a SKU of 5 passes -3 to AddNum, while a SKU of 2 throws.
                    if (productSku.Num >= Math.Abs(delItem.Num))
                    {
                        productSku.AddNum(delItem.Num);
                    }
                    else
                    {
                        var itemProName = (await _productRepository.FindAsync(delItem.ProductId))?.ProductName;
                        throw new UserFriendlyException($"该产品：{itemProName}库存不足，更新入库失败！", null, null, null, LogLevel.Warning);
                    }
                }
            }

            // 移除数量为 0 的产品
            var zeroProIds = sameItems.Where(i => i.Num == 0).Select(i => i.ProductId).ToList();

            // Lines whose merged total is exactly 0 are dropped from sameItems. Every earlier line
            // of those products, on any shelf or production date, is given the new form's id.
            if (zeroProIds.Count > 0)
            {
                using (_dataFilter.Disable<ISoftDelete>())
                {
                    var deleteFormItem = allExistFormItems.Where(i => zeroProIds.Contains(i.ProductId)).ToList();
                    foreach (var item in deleteFormItem)
                    {
                        item.FormId = newStoreForm.Id;
                    }
                }
                sameItems.RemoveAll(i => zeroProIds.Contains(i.ProductId));
            }

            // When some new lines were not merged, the earlier lines that match no new line on
            // product, shelf and production date are also given the new form's id.
            if (input.Items.Count != sameItems.Count)
            {
                var allExistStoreFormItems = allExistFormItems
                    .Where(i => !input.Items.Any(p => p.ProductId == i.ProductId && p.ShelfId == i.ShelfId && p.ProductionDate == i.ProductionDate))
                    .ToList();

                // 更新：没有退库的入库记录
                if (allExistStoreFormItems.IsNotNullOrEmpty())
                {
                    using (_dataFilter.Disable<ISoftDelete>())
                    {
                        foreach (var item in allExistStoreFormItems)
                        {
                            item.FormId = newStoreForm.Id;
                        }
                    }
                }
            }
        }

        #endregion

        #region 生成库存单

        var allProductQueryable = await _productRepository.GetQueryableAsync();
        var allProducts = allProductQueryable
            .Where(p => input.Items.Select(x => x.ProductId).ToArray().Contains(p.Id)).ToList();

        var storeFormItems = input.Items.Select(item =>
        {
            var product = allProducts.FirstOrDefault(p => p.Id == item.ProductId);
            // A product that is not in the product table stops the receipt with a plain exception
            // rather than a user-friendly warning.
            if (product == null)
            {
                throw new Exception($"备品备件库中不存在该产品[ProductId:{item.ProductId}]。");
            }

            // Num is the line's merged quantity, so the form shows the day's total. ProductionDate
            // keeps only its date part, and the SKU matching below compares against that.
            return new StoreFormItemEntity()
            {
                TenantId = CurrentTenant.Id,
                FormId = newStoreForm.Id,
                RoomId = storeRoom.Id, // 仓库
                ShelfId = item.ShelfId, // 货架
                ProductId = product.Id, // 产品
                ProductName = product.ProductName,
                ProductionDate = item.ProductionDate?.Date,
                Unit = product.Unit,
                FactoryId = product.FactoryId,
                FactoryName = product.FactoryName,
                SupplierId = product.SupplierId,
                SupplierName = product.SupplierName,
                Warranty = product.Warranty,
                WarrantyType = product.WarrantyType,
                Num = item.Num
            };
        }).ToList();

        #endregion

        #region 生成sku

        // 已存在的ProductSku
        var productSkuQueryable = await _productSkuRepository.GetQueryableAsync();
        // Loads the SKUs whose product is in the product table, not only the products of this
        // receipt. allExistSkuIds then keeps the ones that match a line on product, production
        // date, room and shelf.
        var allExistSkus = productSkuQueryable
            .Where(s => allProductQueryable.Select(p => p.Id).Contains(s.ProductId)).ToList();

        // 在入库的物品找已存在的ProductSku
        var allExistSkuIds = allExistSkus
            .Where(k => storeFormItems.Any(item
                => k.ProductId == item.ProductId
                   && k.ProductionDate == item.ProductionDate
                   && k.RoomId == item.RoomId
                   && k.ShelfId == item.ShelfId))
            .Select(s => s.Id).ToList();

        // 根据保质期计算到期日期
        foreach (var item in storeFormItems)
        {
            // An expiry date is set only when there is a production date and a warranty with its
            // unit. Any unit other than Year or Month counts as days. Example: a warranty of 18
            // with unit Month gives the production date plus 18 months.
            if (item.ProductionInDate == null && item.ProductionDate != null)
            {
                if (item.Warranty != null && item.WarrantyType != null)
                {
                    if (item.WarrantyType == WarrantyTypeEnum.Year)
                    {
                        item.ProductionInDate = item.ProductionDate.Value.AddYears((int)item.Warranty.Value);
                    }
                    else if (item.WarrantyType == WarrantyTypeEnum.Month)
                    {
                        item.ProductionInDate = item.ProductionDate.Value.AddMonths((int)item.Warranty.Value);
                    }
                    else
                    {
                        item.ProductionInDate = item.ProductionDate.Value.AddDays((int)item.Warranty.Value);
                    }
                }
            }
        }

        #endregion

        #region 添加入库操作

        // This stays a query, so each FirstOrDefault below reads the database again and does not
        // see rows added to addWarningList. Those rows are searched separately.
        var allExistWarningList = (await _storeRoomWarningRepository.GetQueryableAsync())
            .Where(w => storeFormItems.Select(item => item.ProductId).ToArray().Contains(w.ProductId));

        var addInventoryList = new List<InventoryEntity>();
        var addWarningList = new List<StoreRoomWarning>();
        var addOperateRecordList = new List<SparePartOperateRecord>();
        foreach (var item in storeFormItems)
        {
            // storeFormItems was built from input.Items in the same order, so a line's position
            // gives the quantity it put in now.
            var inNum = inNums[storeFormItems.IndexOf(item)]; // the quantity put in now
            // 备品备件库
            var changeLog = new InventoryEntity(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                Batch = newStoreForm.Batch,
                IsAccounOf = false,
                OperateType = InventoryOperateTypeEnum.InStore,
                Num = inNum,
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                OperatorId = newStoreForm.OperatorId,
                OperatorName = newStoreForm.OperatorName,
                OperationTime = newStoreForm.OperationTime,
            };
            addInventoryList.Add(changeLog);

            var addWarning = allExistWarningList.FirstOrDefault(w => w.ProductId == item.ProductId && w.RoomId == item.RoomId);
            if (addWarning == null)
            {
                // Every line has the form's room, so a row added for the same product earlier in
                // this loop is matched on product alone.
                addWarning = addWarningList.FirstOrDefault(w => w.ProductId == item.ProductId);
            }
            // A product without a row in this room gets one, and the row's count grows by what was put in.
            if (addWarning == null) addWarningList.Add(addWarning = new StoreRoomWarning(GuidGenerator.Create()) { TenantId = CurrentTenant.Id, RoomId = item.RoomId, ProductId = item.ProductId, ProductName = item.ProductName });
            addWarning.CurrentNum += inNum;

            // The remark gives the quantity put in now and the room's count after it. Example: 4
            // put in on a row at 10 reads a balance of 14.
            var operateRecord = new SparePartOperateRecord(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                Count = inNum,
                InventoryOperateType = InventoryOperateTypeEnum.InStore,
                Remark = $"{item.ProductName}备件新入库{storeRoom.RoomName}仓库{inNum}{item.Unit}," +
                         $"本仓库余量{addWarning.CurrentNum}",
                Operator = newStoreForm.OperatorId,
                OperateName = newStoreForm.OperatorName
            };
            addOperateRecordList.Add(operateRecord);
        }

        #endregion

        #region 添加产品之间与

        foreach (var item in storeFormItems)
        {
            // The match is checked against the SKUs loaded before this loop, by id together with
            // product, production date, room and shelf.
            if (allExistSkus.Any(k => allExistSkuIds.Contains(k.Id)
                                      && k.ProductId == item.ProductId
                                      && k.ProductionDate == item.ProductionDate
                                      && k.RoomId == item.RoomId
                                      && k.ShelfId == item.ShelfId) == false)
            {
                // A new SKU starts at the quantity put in now. It links to the first stored
                // room-count row of the product from any room; rows added in this call are not in
                // that query.
                var addSku = new ProductSku()
                {
                    TenantId = CurrentTenant.Id,
                    ProductId = item.ProductId,
                    ProductCode = allProducts.First(p => p.Id == item.ProductId).ProductCode,
                    ProductName = item.ProductName,
                    FactoryId = item.FactoryId,
                    SupplierId = item.SupplierId,
                    TatolMoeny = item.TotalPrice,
                    StoreRoomWarning = allExistWarningList.FirstOrDefault(w => w.ProductId == item.ProductId),
                    ProductionInDate = item.ProductionInDate,
                    LatestPurchasingDate = DateTime.Now,
                    LatestPurchasingPrice = item.Price,
                    ProductionDate = item.ProductionDate,
                    RoomId = item.RoomId,
                    ShelfId = item.ShelfId,
                    Num = inNums[storeFormItems.IndexOf(item)],
                };

                await _productSkuRepository.InsertAsync(addSku);
                item.ProductSkuId = addSku.Id;
            }
            else
            {
                // 实际入库的产品
                var updatePs = await _productSkuRepository.FirstOrDefaultAsync(p => p.ProductId == item.ProductId
                                                                                    && p.ProductionDate == item.ProductionDate
                                                                                    && p.RoomId == item.RoomId
                                                                                    && p.ShelfId == item.ShelfId);
                if (updatePs == null)
                {
                    var itemProName = (await _productRepository.FindAsync(item.ProductId))?.ProductName;
                    throw new UserFriendlyException($"该产品：{itemProName}库存不足，更新入库失败！", null, null, null, LogLevel.Warning);
                }

                // Only the quantity put in now is added to the SKU, not the merged total on the
                // form line.
                updatePs.AddNum(inNums[storeFormItems.IndexOf(item)]);
                item.ProductSkuId = updatePs.Id;
            }
        }

        #endregion

        // The form is inserted with its lines attached. The new room-count rows, operation records
        // and inventory records follow; the room-count rows are inserted only when some were made.
        newStoreForm.StoreFormItems.AddRange(storeFormItems);
        await _storeFormRepository.InsertAsync(newStoreForm);
        if (addWarningList.IsNotNullOrEmpty())
        {
            await _storeRoomWarningRepository.InsertManyAsync(addWarningList);
        }
        await _operateRecordRepository.InsertManyAsync(addOperateRecordList);
        await _inventoryEntityRepository.InsertManyAsync(addInventoryList);

        return newStoreForm.Id;
    }
}
