/*
 * Records amendments against an existing stock-in or stock-out form and, when one is created,
 * carries the correction into stock. CreateAsync maps the input through the MapToEntityAsync
 * override. That override loads the source store form, picks 冲红 for an 出库 form or 报废 for an 入库
 * form, and fills each item from the matching form line and product. CreateAsync then runs
 * inStoreAsync for 冲红 or outStoreAsync for 报废. Each helper rewrites the source lines' RealNum,
 * moves sku stock by every item's BiasNum, writes one ledger row per item and adjusts the room
 * warning counts, and only after that is the form inserted.
 */
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.StoreAmends.Dtos;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Options;
using SparePart.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Json;
using Volo.Abp.Users;

namespace Jalrinix.SparePart.StoreAmends
{
    /// <summary>
    /// 盘点表应用服务接口实现
    /// </summary>
    [Authorize]
    [RemoteService(false)]
    public class AmendFormAppService
        : CrudAppService<AmendForm, AmendFormDto, Guid, GetAmendFormDto, CreateUpdateAmendFormDto, CreateUpdateAmendFormDto>,
        IAmendFormAppService
    {
        private readonly IAmendFormRepository _amendFormRepository;
        private readonly IAmendFormItemRepository _amendFormItemRepository;
        private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;
        private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
        private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
        private readonly IRepository<StoreFormItemEntity, long> _storeFormItemRepository;
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;
        /// <summary>
        /// Used only to resolve the current user's display name for OperatorName.
        /// </summary>
        private readonly DataPipeline.Application.Contracts.Users.IHdUserAppService _hdUserAppService;

        public AmendFormAppService(IAmendFormRepository amendFormRepository, IAmendFormItemRepository amendFormItemRepository, IRepository<StoreFormEntity, Guid> storeFormRepository, IRepository<StoreFormItemEntity, long> storeFormItemRepository, IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository, IRepository<InventoryEntity, Guid> inventoryEntityRepository, IRepository<StoreProductEntity, Guid> productRepository, IRepository<ProductSku, Guid> productSkuRepository, DataPipeline.Application.Contracts.Users.IHdUserAppService hdUserAppService)
            : base(amendFormRepository)
        {
            _amendFormRepository = amendFormRepository;
            _amendFormItemRepository = amendFormItemRepository;
            _storeFormRepository = storeFormRepository;
            _storeFormItemRepository = storeFormItemRepository;
            _storeRoomWarningRepository = storeRoomWarningRepository;
            _inventoryEntityRepository = inventoryEntityRepository;
            _productRepository = productRepository;
            _productSkuRepository = productSkuRepository;
            _hdUserAppService = hdUserAppService;
        }

        /// <summary>
        /// 创建盘点表
        /// </summary>
        /// <param name="input">盘点表实体</param>
        /// <returns>盘点表实体</returns>
        public override async Task<AmendFormDto> CreateAsync(CreateUpdateAmendFormDto input)
        {
            // The policy check runs before any repository is read, so a denied caller causes no
            // lookups or stock changes.
            await CheckCreatePolicyAsync();

            var entity = await MapToEntityAsync(input);

            TryToSetTenantId(entity);

            // AmendType was derived from the source form during mapping. A form that is neither 出库
            // nor 入库 keeps the mapped value and, unless that value is 冲红 or 报废, moves no stock.
            if (entity.AmendType == StoreAmendTypeEnum.冲红)
            {
                await inStoreAsync(entity);
            }
            else if (entity.AmendType == StoreAmendTypeEnum.报废)
            {
                await outStoreAsync(entity);
            }

            // The form is inserted only after the stock helper has returned, so an exception
            // thrown inside either helper ends the request before this insert.
            await Repository.InsertAsync(entity, autoSave: true);
            return await MapToGetOutputDtoAsync(entity);
        }

        /// <summary>
        /// 将创建输入DTO映射为实体
        /// </summary>
        /// <param name="input">创建输入DTO</param>
        /// <returns>实体</returns>
        protected override async Task<AmendForm> MapToEntityAsync(CreateUpdateAmendFormDto input)
        {
            // A null or empty item list is rejected before the source form or products are read.
            if (input.Items == null || input.Items.Count == 0)
            {
                throw new UserFriendlyException("物料不能为空!");
            }

            var entity = await base.MapToEntityAsync(input);

            // The source form supplies the amend type, the title and batch suffixes, and the
            // per-product line values copied onto the items below.
            var form = await _storeFormRepository.GetAsync(input.InOutFormId);
            if (form.FormType == StoreFormOperateTypeEnum.出库)
            {
                entity.AmendType = StoreAmendTypeEnum.冲红;
            }
            else if (form.FormType == StoreFormOperateTypeEnum.入库)
            {
                entity.AmendType = StoreAmendTypeEnum.报废;
            }

            entity.Title = form.Title + "-冲红";
            entity.Batch = form.Batch + "-Red";
            entity.OperatorId = CurrentUser.Id;
            // This reads Id.Value, so a request without a user id throws here. The name is Surname
            // followed directly by Name, with no separator.
            var user = await _hdUserAppService.FindByIdAsync(CurrentUser.Id.Value);
            if (user != null)
            {
                entity.OperatorName = user?.Surname + user?.Name;
            }

            // All products are fetched in one query, then matched per item in memory.
            var productIds = entity.Items.Select(x => x.ProductId).ToArray();
            var products = (await _productRepository.GetQueryableAsync()).Where(x => productIds.Contains(x.Id)).ToList();

            foreach (var item in entity.Items)
            {
                // This links each item to the new form's id.
                item.FormId = entity.Id;

                // Lines are matched by product only. If the source form holds the same product
                // twice, the first line wins.
                var formItem = form.StoreFormItems.FirstOrDefault(x => x.ProductId == item.ProductId);
                if (formItem is not null)
                {
                    // The header room is overwritten for every matched item, so the form ends up
                    // with the room of the last matched item; the warning updates later go by each
                    // item's own room.
                    entity.RoomId = formItem.RoomId;
                    item.RoomId = formItem.RoomId;
                    item.ShelfId = formItem.ShelfId;
                    item.ProductSkuId = formItem.ProductSkuId;
                    item.ProductId = formItem.ProductId;
                    item.ProductionDate = formItem.ProductionDate;
                    // A recorded RealNum takes precedence over the planned Num. Example: RealNum 0
                    // and Num 10 give BeforeNum 10, so BiasNum 3 gives AfterNum 7. A later
                    // amendment sees RealNum 7 instead.
                    item.BeforeNum = formItem.RealNum > 0 ? formItem.RealNum : formItem.Num;
                    // An item without a matching form line keeps the BeforeNum and AfterNum it was
                    // mapped with.
                    item.AfterNum = item.BeforeNum - item.BiasNum;
                }

                // Product catalogue values overwrite the code, name, spec, unit and price sent by
                // the client. An unknown product id leaves them as sent.
                var product = products?.FirstOrDefault(x => x.Id == item.ProductId);
                if (product != null)
                {
                    item.ProductId = product.Id;
                    item.ProductNo = product.ProductCode;
                    item.ProductName = product.ProductName;
                    item.ProductSpec = product.SpecificationName;
                    item.Unit = product.Unit;
                    item.Price = product.Price;
                }
            }

            return entity;
        }

        /// <summary>
        /// 修改盘点表
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="input">盘点表实体</param>
        /// <returns>盘点单DTO</returns>
        public override async Task<AmendFormDto> UpdateAsync(Guid id, CreateUpdateAmendFormDto input)
        {
            await CheckUpdatePolicyAsync();

            // This is the same non-empty rule as creation, checked here because the update path
            // does not go through the create-path override.
            if (input.Items == null || input.Items.Count == 0)
            {
                throw new UserFriendlyException("物料不能为空!");
            }

            var entity = await GetEntityByIdAsync(id);

            // This calls the base overload that maps onto the loaded entity. The source-form
            // lookup, the derived fields and the stock helpers of the create path do not run on
            // update.
            await MapToEntityAsync(input, entity);

            await Repository.UpdateAsync(entity, autoSave: true);
            return await MapToGetOutputDtoAsync(entity);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns></returns>
        public override async Task DeleteAsync(Guid id)
        {
            // Deletion is left to the base implementation, and no stock, form line or warning
            // count is changed here.
            await base.DeleteAsync(id);
        }

        public override async Task<AmendFormDto> GetAsync(Guid id)
        {
            return await base.GetAsync(id);
        }

        /// <summary>
        /// 获取查询列表
        /// </summary>
        /// <param name="input">过滤参数</param>
        /// <returns>查询列表</returns>
        protected override async Task<IQueryable<AmendForm>> CreateFilteredQueryAsync(GetAmendFormDto input)
        {
            // Items are loaded with each form. Title and Batch must match exactly, while KeyWords
            // matches a substring of the title, operator name or batch. Filters whose input is
            // empty are skipped.
            return (await ReadOnlyRepository.WithDetailsAsync(s => s.Items).ConfigureAwait(false))
                .WhereIf(input.AmendType.HasValue, x => x.AmendType == input.AmendType)
                .WhereIf(input.InOutFormId.HasValue, x => x.InOutFormId == input.InOutFormId)
                .WhereIf(!input.Title.IsNullOrEmpty(), x => x.Title == input.Title)
                .WhereIf(!input.Batch.IsNullOrEmpty(), x => x.Batch == input.Batch)
                .WhereIf(!input.KeyWords.IsNullOrWhiteSpace(), x => x.Title.Contains(input.KeyWords) || x.OperatorName.Contains(input.KeyWords) || x.Batch.Contains(input.KeyWords));
        }

        #region 私有方法

        private async Task inStoreAsync(AmendForm entity)
        {
            // The source form is loaded again here, so its lines can be updated as tracked
            // entities.
            var form = await _storeFormRepository.GetAsync(entity.InOutFormId);
            var productIds = entity.Items.Select(x => x.ProductId).ToArray();

            var storeFormItems = new List<StoreFormItemEntity>();
            foreach (var item in entity.Items)
            {
                var formItem = form.StoreFormItems.FirstOrDefault(x => x.ProductId == item.ProductId);
                if (formItem is not null)
                {
                    // Writing AfterNum into RealNum makes the next amendment of this form start
                    // from the corrected count, through the BeforeNum rule in MapToEntityAsync.
                    formItem.RealNum = item.AfterNum;
                    storeFormItems.Add(formItem);
                }
            }

            // Only lines matched by product are updated. Items without a source line change
            // nothing here.
            await _storeFormItemRepository.UpdateManyAsync(storeFormItems);

            var skuList = new List<ProductSku>();
            foreach (var item in entity.Items)
            {
                ProductSku? sku = null;
                // A known sku id is looked up directly. Otherwise the sku is found by product,
                // room, shelf and production date together.
                if (item.ProductSkuId.HasValue)
                {
                    sku = await _productSkuRepository.FindAsync(item.ProductSkuId.Value);
                }
                else
                {
                    sku = await _productSkuRepository.FindAsync(x =>
                  x.ProductId == item.ProductId &&
                  x.RoomId == item.RoomId &&
                  x.ShelfId == item.ShelfId &&
                  x.ProductionDate == item.ProductionDate);
                }

                // In this path, an item whose sku cannot be found is left out and changes no
                // stock.
                if (sku is not null)
                {
                    // The reversed quantity goes back into stock.
                    sku.Num += item.BiasNum;
                    // Stock may not go below zero. Example: Num 2 and BiasNum -5 would give -3 and
                    // abort the request, after the form lines have already been sent to the
                    // repository.
                    if (sku.Num < 0)
                    {
                        throw new UserFriendlyException("Sku库存单元数量不足!");
                    }

                    skuList.Add(sku);
                }
            }

            // Sku stock is saved after every item has passed the check, so a shortage on a later
            // item throws before this call.
            await _productSkuRepository.UpdateManyAsync(skuList);

            var inventoryEntities = new List<InventoryEntity>();
            foreach (var item in entity.Items)
            {
                // One ledger row is written per item, carrying the positive BiasNum; the 盘点冲红
                // operate type is what marks it as a reversal.
                inventoryEntities.Add(new InventoryEntity(GuidGenerator.Create())
                {
                    TenantId = CurrentTenant.Id,
                    Batch = entity.Batch,
                    IsAccounOf = false,
                    OperateType = InventoryOperateTypeEnum.盘点冲红,
                    Num = item.BiasNum,
                    ProductId = item.ProductId,
                    ProductName = item.ProductName,
                    OperatorId = entity.OperatorId,
                    OperatorName = entity.OperatorName,
                    OperationTime = DateTime.Now
                });
            }

            await _inventoryEntityRepository.InsertManyAsync(inventoryEntities);

            // The room and product filters are applied separately, so a warning may match one
            // item's room and another item's product. Its sum is then 0, and CurrentNum is
            // unchanged.
            var roomIds = entity.Items.Select(x => x.RoomId).ToArray();
            var warns = (await _storeRoomWarningRepository.GetQueryableAsync()).Where(x => roomIds.Contains(x.RoomId) && productIds.Contains(x.ProductId));
            foreach (var warn in warns)
            {
                // Each warning row takes back the BiasNum of every item of its product and room, as
                // the skus did.
                warn.CurrentNum += entity.Items.Where(x => x.ProductId == warn.ProductId && x.RoomId == warn.RoomId).Sum(x => x.BiasNum);
            }

            // Every matched warning is sent for update, including those whose sum was 0.
            await _storeRoomWarningRepository.UpdateManyAsync(warns);
        }

        /// <summary>
        /// Counterpart of inStoreAsync for 报废: the scrapped BiasNum is taken off the sku and the
        /// warning counts.
        /// </summary>
        private async Task outStoreAsync(AmendForm entity)
        {
            // The form lines are treated as in inStoreAsync: each line matched by product gets
            // RealNum set to the item's AfterNum.
            var form = await _storeFormRepository.GetAsync(entity.InOutFormId);
            var productIds = entity.Items.Select(x => x.ProductId).ToArray();

            var storeFormItems = new List<StoreFormItemEntity>();
            foreach (var item in entity.Items)
            {
                var formItem = form.StoreFormItems.FirstOrDefault(x => x.ProductId == item.ProductId);
                if (formItem is not null)
                {
                    formItem.RealNum = item.AfterNum;
                    storeFormItems.Add(formItem);
                }
            }

            // The lines are saved before the sku lookups, which may still throw afterwards.
            await _storeFormItemRepository.UpdateManyAsync(storeFormItems);

            var skuList = new List<ProductSku>();
            foreach (var item in entity.Items)
            {
                // Without a sku id the sku is located as in inStoreAsync; a sku not found is
                // reported to the user.
                var sku = item.ProductSkuId.HasValue
                    ? await _productSkuRepository.FindAsync(item.ProductSkuId.Value)
                    : await _productSkuRepository.FindAsync(x => x.ProductId == item.ProductId && x.RoomId == item.RoomId && x.ShelfId == item.ShelfId && x.ProductionDate == item.ProductionDate);
                if (sku is null)
                {
                    throw new UserFriendlyException($"不存在该库存记录[ProductSkuId:{item.ProductSkuId}]。");
                }

                // The scrapped quantity leaves the stock.
                sku.Num -= item.BiasNum;

                skuList.Add(sku);
            }

            // Sku updates are sent only after every item's sku was found, so a missing sku stops
            // the request before any sku change is saved here.
            await _productSkuRepository.UpdateManyAsync(skuList);

            // One ledger row is written per item, marked 盘点报废, with the item's BiasNum as Num.
            var inventoryEntities = new List<InventoryEntity>();
            foreach (var item in entity.Items)
            {
                inventoryEntities.Add(new InventoryEntity(GuidGenerator.Create())
                {
                    TenantId = CurrentTenant.Id,
                    Batch = entity.Batch,
                    IsAccounOf = false,
                    OperateType = InventoryOperateTypeEnum.盘点报废,
                    Num = item.BiasNum,
                    ProductId = item.ProductId,
                    ProductName = item.ProductName,
                    OperatorId = entity.OperatorId,
                    OperatorName = entity.OperatorName,
                    OperationTime = DateTime.Now
                });
            }

            // Ledger rows are inserted after the sku updates and before the warning counts change.
            await _inventoryEntityRepository.InsertManyAsync(inventoryEntities);

            var roomIds = entity.Items.Select(x => x.RoomId).ToArray();
            // As in inStoreAsync, room and product are matched independently, so some warnings get
            // a sum of 0.
            var warns = (await _storeRoomWarningRepository.GetQueryableAsync()).Where(x => roomIds.Contains(x.RoomId) && productIds.Contains(x.ProductId));
            foreach (var warn in warns)
            {
                // Warning counts fall by the same BiasNum the skus lost, which keeps the two in
                // step for each room.
                warn.CurrentNum -= entity.Items.Where(x => x.ProductId == warn.ProductId && x.RoomId == warn.RoomId).Sum(x => x.BiasNum);
            }

            // The adjusted warnings are saved, which ends the stock work that CreateAsync waits on
            // before inserting the form.
            await _storeRoomWarningRepository.UpdateManyAsync(warns);
        }

        #endregion 私有方法
    }
}
