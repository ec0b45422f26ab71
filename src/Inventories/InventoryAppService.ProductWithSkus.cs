/*
 * Upserts, reads, updates and lists store products together with their lot rows, and builds
 * per-product stock warning figures for the inventory application service. The add and update
 * methods save the product first with immediate saving, so its Id can be written onto newly
 * inserted lots. The read methods map each product to a ProductWithSkuDto, attach its lots with
 * room and shelf names resolved, and total the lot quantities into CurrentNum. The warning list
 * joins every product with the stored room warning rows and a per-product need dictionary to
 * derive balance and purchase quantities.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Extension.DataManager;
using Jalrinix.AbpExtensions.Core.Extensions;
using Jalrinix.SparePart.Permissions;
using Jalrinix.SparePart.ProductionOrders.ProductionOrderMaterials;
using Jalrinix.SparePart.ProductionOrders.ProductionOrders;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Store.Flowable;
using Jalrinix.SparePart.Store.InventoryInOut;
using Jalrinix.SparePart.Store.InventoryOutputs;
using Jalrinix.SparePart.StoreConsumePlans;
using Jalrinix.SparePart.StoreProviders;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.SparePart.StoreStockLocks;
using Jalrinix.Utility;
using Microsoft.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Jalrinix.AbpFlowable.EventBus.RemoteEvents;
using Jalrinix.Coder.Application.Contracts.Extensions;
using Jalrinix.Coder.Application.Contracts.Interfaces;
using Jalrinix.SparePart.AbpFlowable.Departments;
using Jalrinix.SparePart.Domain.Shared.Constant;
using Jalrinix.SparePart.Store.AbpFlowable;
using Jalrinix.SparePart.Store.InventoryInOut.Dtos;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Content;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Threading;
using Volo.Abp.Timing;
using Volo.Abp.Users;
using ProductDto = Jalrinix.SparePart.Products.ProductDto;

namespace Jalrinix.SparePart.Inventories
{
    /// <summary>
    /// 库房管理
    /// </summary>
    public partial class InventoryAppService : ApplicationService, IInventoryAppService
    {

        /// <summary>
        /// Saves a product matched by DrawingNo together with its lots and returns the product DTO.
        /// Skus holds only the lot from the last processed input item, because each loop pass
        /// overwrites it.
        /// </summary>
        public async Task<ProductWithSkuDto> AddSaveProductWitSkusAsync(
            string skuName,
            ProductInputDto productInputDto,
            List<SkuInputDto> skusInputDtos)
        {
            // A null product, a null lot list or an empty lot list is rejected before anything is
            // written.
            if (skusInputDtos == null || productInputDto == null || skusInputDtos.Count <= 0)
            {
                throw new UserFriendlyException("参数错误");
            }

            // A product with the same DrawingNo is passed with the input to CombinPropertyTool and
            // saved; otherwise a new entity is mapped from the input and inserted.
            var product = await _productRepository.FirstOrDefaultAsync(x => x.DrawingNo == productInputDto.DrawingNo);
            if (product != null)
            {
                CombinPropertyTool.CombinTwoSource(productInputDto, product);
                await _productRepository.UpdateAsync(product, true);
            }
            else
            {
                product = await _productRepository.InsertAsync(this.ObjectMapper.Map<ProductInputDto, StoreProductEntity>(productInputDto), true);
            }

            var result = this.ObjectMapper.Map<StoreProductEntity, ProductWithSkuDto>(product);

            foreach (var item in skusInputDtos)
            {
                // Existing lots are looked up by the Id carried on the input item, as in the update
                // path, while new lots are tied to the saved product's Id.
                var existSkus = _productSkuRepository.Where(c => c.Id == item.Id);

                // An input item with a null Id matches no stored lot, so it takes the insert
                // branch.
                if (existSkus != null && existSkus.Any())
                {
                    CombinPropertyTool.CombinTwoSource(item, existSkus.First());
                    await _productSkuRepository.UpdateAsync(existSkus.First(), true);
                    result.Skus = this.ObjectMapper.Map<ProductSku, SkuDto>(existSkus.First());
                }
                else
                {
                    var dbitem = this.ObjectMapper.Map<SkuInputDto, ProductSku>(item);
                    // The product was saved with autoSave true above, so its Id is already
                    // available here to link the new lot.
                    dbitem.ProductId = product.Id;
                    var entity = await _productSkuRepository.InsertAsync(dbitem, true);
                    result.Skus = this.ObjectMapper.Map<ProductSku, SkuDto>(entity);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns one product with all of its lots, each carrying its room and shelf names, and
        /// CurrentNum set to the sum of the lots' Num values.
        /// </summary>
        public async Task<ProductWithSkuDto?> GetProductWithSkusAsync(Guid productId)
        {
            // An empty Guid is rejected. GetAsync throws when no product has the given Id.
            if (Guid.Empty == productId)
            {
                throw new UserFriendlyException("参数错误");
            }
            var product = await _productRepository.GetAsync(productId);

            var productWithSkus = this.ObjectMapper.Map<StoreProductEntity, ProductWithSkuDto>(product);

            // Sums the CurrentNum of this product's room warning rows across all rooms, before the
            // lots are read.
            await TryRefreshProductWaringAsync(productId);

            var skuList = _productSkuRepository.Where(k => k.ProductId == product.Id).ToList();
            var roomlist = await _storeRoomRepository.GetListAsync();
            // Lots whose RoomId matches no room get a null RoomName. Lots without a shelf get an
            // empty ShelfName, and the other shelf names are looked up one lot at a time through
            // the repository.
            productWithSkus.SkuList = skuList.Select(k => new SkuDto
            {
                Id = k.Id,
                ProductId = k.ProductId,
                Num = k.Num,
                RoomId = k.RoomId,
                RoomName = roomlist.FirstOrDefault(r => r.Id == k.RoomId)?.RoomName,
                ShelfId = k.ShelfId,
                ShelfName = k.ShelfId == null ? "" : _storeRoomAreaRepository.GetRoomAreaName(k.ShelfId.Value),
                ProductionDate = k.ProductionDate,
                ProductionInDate = k.ProductionInDate,
                CreationTime = k.CreationTime
            }).OrderBy(s=>s.RoomName).ThenBy(s=>s.ShelfName).ThenBy(s => s.ProductionInDate).ToList();

            // For example, lots with Num 3, 5 and 2 give CurrentNum 10, and a product with no lots
            // gives 0.
            productWithSkus.CurrentNum = productWithSkus.SkuList?.Sum(s => s.Num) ?? 0;
            return productWithSkus;

        }

        /// <summary>
        /// Updates an existing product from the update DTO, then updates or inserts each lot. Skus
        /// again reflects only the last processed item.
        /// </summary>
        public async Task<ProductWithSkuDto> UpdateProductWitSkusAsync(Guid productId, StoreProductEntityUpdate productDtoUpdate, List<SkuInputDto> skuDtoUpdates)
        {
            // Unlike the add path, invalid input here raises a BusinessException, and an empty
            // productId is also refused.
            if (productDtoUpdate == null || skuDtoUpdates == null || skuDtoUpdates.Count <= 0 || productId == Guid.Empty)
            {
                throw new BusinessException("参数错误");
            }
            var productEntity = await _productRepository.GetAsync(productId);
            ObjectMapper.Map(productDtoUpdate, productEntity);

            await _productRepository.UpdateAsync(productEntity, true);

            var result = ObjectMapper.Map<StoreProductEntity, ProductWithSkuDto>(productEntity);

            foreach (var item in skuDtoUpdates)
            {
                // A null item Id is replaced by Guid.Empty, which finds no lot, so such items are
                // inserted as new lots under productId.
                var existSkus = await _productSkuRepository.FindAsync(item.Id ?? Guid.Empty);
                if (existSkus != null)
                {
                    CombinPropertyTool.CombinTwoSource(item, existSkus);
                    await _productSkuRepository.UpdateAsync(existSkus, true);
                    result.Skus = ToSkuDtoWithInput(existSkus, item);
                }
                else
                {
                    var dbitem = this.ObjectMapper.Map<SkuInputDto, ProductSku>(item);
                    dbitem.ProductId = productId;
                    var entity = await _productSkuRepository.InsertAsync(dbitem, true);
                    result.Skus = ToSkuDtoWithInput(entity, item);
                   
                }
            }

            return result;

            // Builds the returned lot DTO. It uses the item's LocationNumber and
            // ProductManufacturer when they are set and otherwise falls back to the product's
            // values.
            SkuDto ToSkuDtoWithInput(ProductSku productSku, SkuInputDto item)
            {
                var skuMap = ObjectMapper.Map<ProductSku, SkuDto>(productSku);
                skuMap.LocationNumber = item.LocationNumber ?? productEntity
                   .LocationNumber;
                skuMap.ProductManufacturer = item.ProductManufacturer ??
                                             productEntity.ProductManufacturer;
                return skuMap;
            }
        }

        /// <summary>
        /// Returns one page of products with their lots. Lots, rooms and shelves are each loaded
        /// once in full, then filtered in memory for every product on the page.
        /// </summary>
        public async Task<PagedResultDto<ProductWithSkuDto>> GetListAsync(StorePagedResultRequestDto input)
        {
            var allSkuList = await _productSkuRepository.GetListAsync();
            // Item1 is passed as the total count and Item2 as the page's products to the
            // PagedResultDto below.
            var products = await GetListStore(input);

            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();
            var productDtoList = products.Item2.Select(p =>
            {
                var productDto = ObjectMapper.Map<StoreProductEntity, ProductWithSkuDto>(p);
                // Lots here are ordered by room name and inbound date only, without the shelf name
                // that the single-product read also sorts by.
                productDto.SkuList = allSkuList
             .Where(k => k.ProductId == p.Id)
             .Select(k => new SkuDto
             {
                 Id = k.Id,
                 ProductId = k.ProductId,
                 Num = k.Num,
                 RoomId = k.RoomId,
                 RoomName = allRoomList.FirstOrDefault(r => r.Id == k.RoomId)?.RoomName,
                 ShelfId = k.ShelfId,
                 ShelfName = k.ShelfId == null ? "" : allShelfList.GetRoomAreaName(k.ShelfId.Value),
                 ProductionDate = k.ProductionDate,
                 ProductionInDate = k.ProductionInDate,
                 CreationTime = k.CreationTime,
             }).OrderBy(s => s.RoomName).ThenBy(s => s.ProductionInDate).ToList();
                productDto.CurrentNum = productDto.SkuList?.Sum(s => s.Num) ?? 0;
                return productDto;
            }).ToList();

            return new PagedResultDto<ProductWithSkuDto>(products.Item1, productDtoList);
        }

        /// <summary>
        /// Returns the warning figures for every product, limited to one room when roomId is given.
        /// </summary>
        public async Task<List<ProductRoomWarningDto>> GetWarningListAsync(Guid? roomId)
        {
            var productWarningDtos = await GetAllTransferProducts(roomId);

            return productWarningDtos;
        }

        /// <summary>
        /// With a roomId, the limits, lock count and current count come from that room's warning
        /// row, or 0 when there is none. Without a roomId, the limits come from the product, the
        /// lock count is 0, and the current count equals TotalNum. TotalNum always sums CurrentNum
        /// over all of the product's warning rows, whatever the roomId.
        /// </summary>
        private async Task<List<ProductRoomWarningDto>> GetAllTransferProducts(Guid? roomId)
        {
            var products = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(await _productRepository.GetListAsync());

            var roomWarningList = await _storeRoomWarningRepository.GetListAsync();
            // Products missing from the need dictionary get the default value from GetOrDefault as
            // NeedNum.
            var needListDict = await GetProductNeedListAsync();

            var productRoomWarningDtos = products.Select(p =>
            {
                var roomWarningEntity = roomId.HasValue
                    ? roomWarningList.FirstOrDefault(w => w.ProductId == p.Id && w.RoomId == roomId.Value)
                    : null;

                var productRoomWarningDto = new ProductRoomWarningDto
                {
                    ProductId = p.Id,
                    ProductName = p.ProductName,
                    MaxLimit = roomId.HasValue ? roomWarningEntity?.MaxLimit ?? 0 : p.MaxLimit,
                    MinLimit = roomId.HasValue ? roomWarningEntity?.MinLimit ?? 0 : p.MinLimit,
                    TotalNum = roomWarningList.Where(w => w.ProductId == p.Id).Sum(w => (int?)w.CurrentNum) ?? 0,
                    LockNum = roomId.HasValue ? roomWarningEntity?.LockNum ?? 0 : 0,
                    NeedNum = needListDict.GetOrDefault(p.Id),
                };

                productRoomWarningDto.CurrentNum = roomId.HasValue ? roomWarningEntity?.CurrentNum ?? 0 : productRoomWarningDto.TotalNum;
                productRoomWarningDto.BalanceNum = productRoomWarningDto.CurrentNum - productRoomWarningDto.NeedNum;
                // The larger of MaxLimit and MinLimit is subtracted together with NeedNum. For
                // example, CurrentNum 5, MaxLimit 20, MinLimit 10 and NeedNum 3 give -18, so
                // BuyNum is 18 and BalanceNum is 2.
                var buyNum = productRoomWarningDto.CurrentNum -
                             (productRoomWarningDto.MaxLimit > productRoomWarningDto.MinLimit ? productRoomWarningDto.MaxLimit :
                                 productRoomWarningDto.MinLimit) - productRoomWarningDto.NeedNum;
                // A positive result such as 40 - 20 - 3 = 17 means stock already covers the limit
                // and the need, so BuyNum becomes 0.
                productRoomWarningDto.BuyNum = buyNum > 0 ? 0 : -buyNum;
                return productRoomWarningDto;
            }).ToList();
            return productRoomWarningDtos;
        }

        /// <summary>
        /// Filters the warning rows by product, and by room only when roomId has a value. The sum
        /// of CurrentNum cast to int is then run through AsyncExecuter on the query.
        /// </summary>
        private async Task<int> TryRefreshProductWaringAsync(Guid productId, Guid? roomId = null)
        {
            var warnings = (await _storeRoomWarningRepository.GetQueryableAsync()).Where(w => w.ProductId == productId)
              .WhereIf(roomId.HasValue, w => w.RoomId == roomId);
            return await AsyncExecuter.SumAsync(warnings, w => (int)w.CurrentNum);
        }
    }
}
