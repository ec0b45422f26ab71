/*
 * Takes spare parts out of store rooms: it records an outbound store form, lowers the quantity and
 * asset code list of each stock unit (SKU) used, and writes matching warning, inventory and
 * operation-record rows. OutStoreAsync is the central path. The import method turns product codes
 * into SKU lines through the store product manager and then calls it. OutStoreAsync does the same
 * conversion itself when only a request form is given. The read methods map form entities to DTOs
 * through two helpers that load rooms, shelves and products in bulk to fill in names. The paged
 * list also writes each page to a distributed cache for five minutes.
 */
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.SparePart.InStoreAndOutStores;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.SparePart.SparePartOperateRecords;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SparePart.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Threading;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Users;

namespace Jalrinix.SparePart.StoreForms
{
    /// <summary>
    /// Every method here requires an authenticated caller; OutStoreAsync also reads the current
    /// user id for its administrator check and default operator.
    /// </summary>
    [Authorize]
    public class OutStoreAppService : SparePartAppService, IOutStoreAppService
    {
        /// <summary>
        /// Holds paged list results under a key built from the query parameters; entries are
        /// written with a five-minute absolute expiry.
        /// </summary>
        protected IDistributedCache<StoreFormDtoCache> FormCaches { get; }

        /// <summary>
        /// Used only to switch off the soft-delete filter while counting today's outbound forms, so
        /// deleted forms still count toward the next sequence number.
        /// </summary>
        private readonly IDataFilter _dataFilter;

        private readonly IHdUserAppService _hdUserAppService;
        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitAppService;
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;
        private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
        private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
        private readonly IRepository<SparePartOperateRecord, Guid> _sparePartOperateRecordRepository;
        private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;

        /// <summary>
        /// Splits a product quantity into SKU id and count pairs. Used when lines come from a
        /// request form or from an import instead of explicit SKU ids.
        /// </summary>
        private readonly IStoreProductManager _storeProductManager;
        /// <summary>
        /// Publishes one OutStoreEto per outbound line, carrying its asset codes and the room's
        /// position id.
        /// </summary>
        private readonly IDistributedEventBus _distributedEventBus;

        public OutStoreAppService(IDataFilter dataFilter,
            IDistributedCache<StoreFormDtoCache> distributedCache,
            IHdUserAppService hdUserAppService,
            IHdOrganizationUnitLookupAppService hdOrganizationUnitAppService,
            IStoreProductManager storeProductManager,
            IRepository<StoreRoom, Guid> storeRoomRepository,
            IRepository<StoreRoomArea, Guid> storeRoomAreaRepository,
            IRepository<StoreProductEntity, Guid> productRepository,
            IRepository<StoreFormEntity, Guid> storeFormRepository,
            IRepository<ProductSku, Guid> productSkuRepository,
            IRepository<InventoryEntity, Guid> inventoryEntityRepository,
            IRepository<RequestProductFormEntity, Guid> requestFormRepository,
            IRepository<SparePartOperateRecord, Guid> operateRecordRepository,
            IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository,
            IDistributedEventBus distributedEventBus)
        {
            _dataFilter = dataFilter;
            FormCaches = distributedCache;
            _hdUserAppService = hdUserAppService;
            _hdOrganizationUnitAppService = hdOrganizationUnitAppService;
            _storeRoomRepository = storeRoomRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
            _productRepository = productRepository;
            _storeFormRepository = storeFormRepository;
            _productSkuRepository = productSkuRepository;
            _inventoryEntityRepository = inventoryEntityRepository;
            _requestFormRepository = requestFormRepository;
            _sparePartOperateRecordRepository = operateRecordRepository;
            _storeRoomWarningRepository = storeRoomWarningRepository;
            _storeProductManager = storeProductManager;
            _distributedEventBus = distributedEventBus;
        }

        /// <summary>
        /// Builds the detail DTO for one form whose StoreFormItems are already loaded. Every room
        /// and shelf is fetched once and matched in memory. Products are fetched in a single query
        /// by the items' product ids. The form-level room is taken from the first item, so a form
        /// with no items gets a null RoomId and RoomName.
        /// </summary>
        private async Task<StoreFormDto> MapStoreFormEntityAsync(StoreFormEntity storeFrom)
        {
            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();
            var productIds = storeFrom.StoreFormItems.Select(i => i.ProductId);
            var products = await _productRepository.GetListAsync(x => productIds.Contains(x.Id));
            
            var storeFormDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(storeFrom);
            storeFormDto.RoomId = storeFrom.StoreFormItems.FirstOrDefault()?.RoomId;
            storeFormDto.RoomName = allRoomList.FirstOrDefault(x => x.Id == (storeFrom.StoreFormItems.FirstOrDefault()?.RoomId))?.RoomName;

            // The linked request form is looked up only when an id is stored. If that form no
            // longer exists, the mapped RequestForm comes from a null source.
            if (storeFormDto.RequestFormId != null)
            {
                var requestForm = await _requestFormRepository.FindAsync(x => x.Id == storeFormDto.RequestFormId.Value);
                storeFormDto.RequestForm = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(requestForm);
            }

            foreach (var storeFormItem in storeFormDto.StoreFormItems)
            {
                storeFormItem.RoomName = allRoomList.FirstOrDefault(x => x.Id == storeFormItem.RoomId)?.RoomName;
                // Items without a shelf get an empty string rather than null, and the name is
                // resolved from the full shelf list.
                storeFormItem.ShelfName = storeFormItem.ShelfId != null ? allShelfList.GetRoomAreaName(storeFormItem.ShelfId.Value) : "";
                // A RealNum of zero or less falls back to the requested Num; for example, RealNum
                // 0 with Num 4 shows 4.
                storeFormItem.RealNum = storeFormItem.RealNum > 0 ? storeFormItem.RealNum : storeFormItem.Num;//兼容以前
                var product = products.FirstOrDefault(x => x.Id == storeFormItem.ProductId);
                // Product fields are filled only when the product is still found, so items for
                // missing products keep whatever the object mapper produced.
                if (product != null)
                {
                    storeFormItem.ProductCode = product.ProductCode;
                    storeFormItem.CategoryId = product.CategoryId;
                    storeFormItem.CategoryName = product.CategoryName;
                    storeFormItem.SpecificationName = product?.SpecificationName;
                    storeFormItem.ProductImages = product?.ProductImages;
                }
            }
            return storeFormDto;
        }

        /// <summary>
        /// List version of the same mapping. Rooms, shelves and products are loaded once for the
        /// whole page instead of once per form, but each request form is still fetched separately.
        /// Every form passed in must already have its items loaded.
        /// </summary>
        private async Task<List<StoreFormDto>> MapStoreFormEntityListAsync(List<StoreFormEntity> storeForms)
        {
            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();
            // Product ids from all forms are gathered into one lazy sequence, which the repository
            // query below turns into a single IN filter.
            var productIds = storeForms.SelectMany(s => s.StoreFormItems.Select(i => i.ProductId));
            var products = await _productRepository.GetListAsync(x => productIds.Contains(x.Id));

            var result = new List<StoreFormDto>();
            foreach (var storeFrom in storeForms)
            {
                var storeFormDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(storeFrom);
                storeFormDto.RoomId = storeFrom.StoreFormItems.FirstOrDefault()?.RoomId;
                storeFormDto.RoomName = allRoomList.FirstOrDefault(x => x.Id == (storeFrom.StoreFormItems.FirstOrDefault()?.RoomId))?.RoomName;

                if (storeFormDto.RequestFormId != null)
                {
                    var requestForm = await _requestFormRepository.FindAsync(x => x.Id == storeFormDto.RequestFormId.Value);
                    storeFormDto.RequestForm = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(requestForm);
                }

                foreach (var storeFormItem in storeFormDto.StoreFormItems)
                {
                    storeFormItem.RoomName = allRoomList.FirstOrDefault(x => x.Id == storeFormItem.RoomId)?.RoomName;
                    storeFormItem.ShelfName = storeFormItem.ShelfId != null ? allShelfList.GetRoomAreaName(storeFormItem.ShelfId.Value) : "";
                    storeFormItem.RealNum = storeFormItem.RealNum > 0 ? storeFormItem.RealNum : storeFormItem.Num;//兼容以前
                    var product = products.FirstOrDefault(x => x.Id == storeFormItem.ProductId);
                    if (product != null)
                    {
                        storeFormItem.ProductCode = product.ProductCode;
                        storeFormItem.CategoryId = product.CategoryId;
                        storeFormItem.CategoryName = product.CategoryName;
                        storeFormItem.SpecificationName = product?.SpecificationName;
                        storeFormItem.ProductImages = product?.ProductImages;
                    }
                }
                result.Add(storeFormDto);
            }
            return result;
        }

        /// <summary>
        /// 根据备件型号Id查询可用于出库备品备件SKU明细
        /// </summary>
        public async Task<List<ProductSkuDto>> GetProductSkuListByProductId(Guid productId, Guid roomId)
        {
            // The room may not exist, in which case each result's RoomName is null rather than the
            // call failing.
            var room = await _storeRoomRepository.FindAsync(roomId);
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();
            var query = await _productSkuRepository.GetQueryableAsync();
            // Only SKUs of this product in this room with stock left are returned, oldest
            // production date first, so callers see the order in which units would normally be
            // drawn.
            var skuQuery = query.Where(x => x.ProductId == productId && x.RoomId == roomId)
                                         .Where(k => k.Num > 0)
                                         .OrderBy(k => k.ProductionDate);

            var list = await AsyncExecuter.ToListAsync(skuQuery);
            return list.Select(item =>
            {
                var productSku = ObjectMapper.Map<ProductSku, ProductSkuDto>(item);
                productSku.RoomName = room?.RoomName;
                productSku.ShelfName = productSku.ShelfId == null ? "" : allShelfList.GetRoomAreaName(productSku.ShelfId.Value);
                return productSku;
            }).ToList();
        }

        /// <summary>
        /// 根据备件单件信息查询id
        /// </summary>
        /// <returns></returns>
        public async Task<ProductSkuDto> GetProductSkuByAssetCodeAsync(string assetCode)
        {
            // AssetCodes is stored as one comma-joined string, so this matches any SKU whose
            // string contains the given text, and the first such SKU wins. Returns null when
            // nothing matches.
            var sku = await (await _productSkuRepository.GetQueryableAsync()).Where(x => x.AssetCodes.Contains(assetCode)).FirstOrDefaultAsync();
            if (sku == null) return null;
            var room = await _storeRoomRepository.FindAsync(sku.RoomId);
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();
            var productSkuDto = ObjectMapper.Map<ProductSku, ProductSkuDto>(sku);
            productSkuDto.RoomName = room?.RoomName;
            productSkuDto.ShelfName = sku.ShelfId == null ? "" : allShelfList.GetRoomAreaName(sku.ShelfId.Value);
            return productSkuDto;
        }

        /// <summary>
        /// 备件出库
        /// </summary>
        public async Task<Guid> OutStoreAsync(CreateOutStoreFormDto input)
        {
            // All work runs inside one try block so that, on any failure, the full input is logged
            // before the exception is rethrown unchanged.
            try
            {
                // Lines with a zero or negative Num are dropped, and a null list becomes empty, so
                // the checks below never see null.
                input.Items = input.Items?.Where(i => i.Num > 0)?.ToList() ?? new List<OutStoreFormItemDto>();
                // A form needs either explicit lines or a request form to draw lines from. With
                // neither, nothing would be moved.
                if (input.Items.IsNullOrEmpty() && input.RequestFormId == null)
                    throw new UserFriendlyException("无出库的备品备件明细数据！");

                // Checked after filtering, so an empty-id line with Num 0 is discarded rather than
                // rejected.
                if (input.Items.Any(i => i.ProductSkuId == Guid.Empty))
                    throw new UserFriendlyException("产品Id不能为Guid.Empty！");

                // A missing room throws a plain Exception, not a user-friendly one. The admin
                // check is enforced only when the room lists administrators; a room with none lets
                // any signed-in user take stock out.
                var storeRoom = await _storeRoomRepository.FindAsync(input.RoomId) ?? throw new Exception($"仓库不存在[RoomId:{input.RoomId}]！");
                if (!storeRoom.StoreRoomAdministrators.IsNullOrEmpty() && !storeRoom.StoreRoomAdministrators.Select(x => x.UserId).Contains(CurrentUser.GetId()))
                    throw new UserFriendlyException("当前用户不是仓库管理员，不能操作!");
                // The operator defaults to the caller; the user lookup below supplies the id and
                // the name stored on the form.
                if (input.OperatorId == null)
                    input.OperatorId = CurrentUser.Id;

                var userDto = await _hdUserAppService.FindByIdAsync(input.OperatorId.Value);
                var count = 0;
                using (_dataFilter.Disable<ISoftDelete>())
                {
                    // The sequence is one more than the outbound forms of the three listed types
                    // whose OperationTime falls on today, soft-deleted ones included. For example,
                    // three earlier forms today give 4, producing a title ending "-0004" and a
                    // batch "CK" + date + "0004". PadLeft only widens, so a count above 9999 keeps
                    // all its digits.
                    count = _storeFormRepository.GetQueryableAsync().Result.Where(m => m.OperationTime.Date == DateTime.Now.Date)
                    .Where(m => m.FormType == StoreFormTypeEnum.备件出库 || m.FormType == StoreFormTypeEnum.生产领用 || m.FormType == StoreFormTypeEnum.其他出库).Count() + 1;
                }

                var newStoreForm = new StoreFormEntity(GuidGenerator.Create())
                {
                    TenantId = CurrentTenant.Id,
                    Title = $"出库单{DateTime.Now:yyyyMMdd}-{count.ToString().PadLeft(4, '0')}",
                    Batch = $"CK{DateTime.Now:yyyyMMdd}{count.ToString().PadLeft(4, '0')}",
                    FormType = input.FormType,
                    OperatorId = userDto.Id,
                    OperatorName = $"{userDto.Surname}{userDto.Name}",
                    RequestFormId = input.RequestFormId,
                    OperationTime = DateTime.Now,
                    StoreFormRemark = input.StoreFormRemark,
                    StoreFormImages = input.StoreFormImages,
                    RequestOrganizationUnitId = input.RequestOrganizationUnitId,
                    RequestOrganizationUnitName = input.RequestOrganizationUnitName,
                    SignatureImages = ""
                };

                /*如果用源单id去带入清单，则带入源单的部门信息，否则使用前端的部门信息*/
                if (input.Items.IsNullOrEmpty())
                {
                    //通过申请单创建，则明细取值申请单产品列表数据
                    var reqFormEntity = await _requestFormRepository.FindAsync(input.RequestFormId!.Value) ??
                                        throw new UserFriendlyException(
                                            $"申请单id:{input.RequestFormId!.Value}找不到对应的申请单");

                    // Lines are built from the request form's own room, not input.RoomId. Each
                    // requested product and quantity is split by the store product manager into
                    // SKU and count pairs.
                    foreach (var item in reqFormEntity.RequestProductFormItems)
                    {
                        var skus = await _storeProductManager.GetSkusAsync(reqFormEntity.RoomId!.Value,
                            item.ProductId, item.Num);
                        input.Items.AddRange(skus.Select(s => new OutStoreFormItemDto()
                            { Num = s.Count, ProductSkuId = s.SkuId }));
                    }
                }

                // Collects every modified SKU so that they can all be saved in one UpdateManyAsync
                // after the form is inserted.
                var allProductSkuList = new List<ProductSku>();
                foreach (var item in input.Items)
                {
                    // Each line's SKU is loaded and checked before it is changed. A missing SKU or
                    // a quantity above its stock throws, and the form, SKUs, warnings and records
                    // below are not written. For example, Num 5 against a SKU holding 3 is
                    // rejected.
                    var productSku = await _productSkuRepository.FirstOrDefaultAsync(p => p.Id == item.ProductSkuId);
                    if (productSku == null)
                    {
                        throw new UserFriendlyException($"不存在该库存记录[ProductSkuId:{item.ProductSkuId}]。");
                    }
                    if (item.Num > productSku.Num)
                    {
                        throw new UserFriendlyException($"领用数量{item.Num}超过库存单元的数量{productSku.Num},[ProductSkuId:{item.ProductSkuId}]。");
                    }
                    // The form item copies room, shelf, product, supplier and warranty data from
                    // the SKU. Only Num and asset codes come from the request line, so a line may
                    // name a different room than input.RoomId.
                    newStoreForm.StoreFormItems.Add(new StoreFormItemEntity
                    {
                        TenantId = CurrentTenant.Id,
                        FormId = newStoreForm.Id,
                        RoomId = productSku.RoomId,
                        ShelfId = productSku.ShelfId,
                        ProductId = productSku.ProductId,
                        ProductSkuId = productSku.Id,
                        ProductName = productSku.ProductName,
                        Unit = productSku.Unit,
                        FactoryId = productSku.FactoryId,
                        FactoryName = productSku.FactoryName,
                        SupplierId = productSku.SupplierId,
                        SupplierName = productSku.SupplierName,
                        Warranty = productSku.Warranty,
                        WarrantyType = productSku.WarrantyType,
                        Num = item.Num,
                        ProductionDate = productSku.ProductionDate,
                        ProductionInDate = productSku.ProductionInDate,
                        AssetCodes = item.AssetCodes.JoinAsString(","),
                    });

                    // The room's position must be stored as a Guid. The check runs inside the
                    // loop, so an invalid position fails on the first line.
                    if (!Guid.TryParse(storeRoom.RoomPosition, out var positionId))
                    {
                        throw new UserFriendlyException($"仓库{storeRoom.RoomName}未指定位置");
                    }
                    //更新仓位容量
                    AsyncHelper.RunSync(() => _distributedEventBus.PublishAsync(new OutStoreEto { TenantId = CurrentTenant.Id, AssetCodes = item.AssetCodes, PositionId = positionId }));

                    // Stock drops by the line quantity, and the dispatched asset codes are removed
                    // from the SKU's comma list. Blank entries and duplicates are cleaned out
                    // along the way. For example, "A1,A2,,A3" minus ["A2"] becomes "A1,A3".
                    productSku.Num -= item.Num;
                    var assets = productSku.AssetCodes == null ? new List<string>() : productSku.AssetCodes.Split(",").Where(x => !x.IsNullOrWhiteSpace()).ToList();
                    assets.RemoveAll(item.AssetCodes);
                    productSku.AssetCodes = assets.Distinct().JoinAsString(",");
                    allProductSkuList.Add(productSku);
                }

                //修改领料单的领用状态
                if (input.RequestFormId != null)
                {
                    // The request form is read again because the explicit-lines path never loaded
                    // it. Its organization unit, when set, overrides the one sent by the caller,
                    // and its state is set to 已领用.
                    var requestForm = await _requestFormRepository.FindAsync(input.RequestFormId.Value);
                    if (requestForm != null)
                    {
                        newStoreForm.RequestOrganizationUnitId = requestForm.RequestOrganizationUnitId ?? input.RequestOrganizationUnitId;
                        newStoreForm.RequestOrganizationUnitName = requestForm.RequestOrganizationUnitName ?? input.RequestOrganizationUnitName;
                        requestForm.State = RequestProductFormStateEnum.已领用;
                        await _requestFormRepository.UpdateAsync(requestForm);
                    }
                }
                // The form is inserted together with its items, and all changed SKUs are then
                // saved in one batch.
                await _storeFormRepository.InsertAsync(newStoreForm);
                await _productSkuRepository.UpdateManyAsync(allProductSkuList);

                //更新预警中提前量
                var allProductIds = allProductSkuList.Select(k => k.ProductId).ToList();
                // Warnings are loaded only for this room and the products just taken out. The null
                // guard keeps the loop and batch update below from failing.
                var allExistWarningList = await _storeRoomWarningRepository
                                         .GetListAsync(w => w.RoomId == storeRoom.Id && allProductIds.Contains(w.ProductId))
                                         ?? new List<StoreRoomWarning>();

                // A product drawn from several SKUs yields several items, and each one subtracts
                // from the same warning. LockNum is reduced only for request-form outbounds and
                // never goes below zero. LockNum 8 and Num 5 give 3, while LockNum 3 or 5 with Num
                // 5 give 0. Errors on one item are logged and do not stop the rest.
                foreach (var item in newStoreForm.StoreFormItems)
                {
                    try
                    {
                        var w = allExistWarningList.FirstOrDefault(k => k.ProductId == item.ProductId);
                        if (w != null)
                        {
                            w.CurrentNum -= item.Num;
                            if (input.RequestFormId != null)
                            {
                                w.LockNum = w.LockNum > item.Num ? w.LockNum - item.Num : 0;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        base.Logger.LogException(ex);
                    }
                }
                // Every loaded warning is saved, changed or not.
                await _storeRoomWarningRepository.UpdateManyAsync(allExistWarningList);

                // One inventory row per form item, all sharing the form's batch, operator and
                // operation time.
                var inventoryEntitys = newStoreForm.StoreFormItems.Select(item => new InventoryEntity(GuidGenerator.Create())
                {
                    TenantId = CurrentTenant.Id,
                    Batch = newStoreForm.Batch,
                    IsAccounOf = false,
                    OperateType = InventoryOperateTypeEnum.出库,
                    Num = item.Num,
                    ProductId = item.ProductId,
                    ProductName = item.ProductName,
                    OperatorId = newStoreForm.OperatorId,
                    OperatorName = newStoreForm.OperatorName,
                    OperationTime = newStoreForm.OperationTime
                }).ToList();
                await _inventoryEntityRepository.InsertManyAsync(inventoryEntitys);

                //记录库存变更记录
                var records = newStoreForm.StoreFormItems.Select(item =>
                {
                    // The remark shows the warning's CurrentNum after all lines were deducted, so
                    // every record for the same product reports the final remainder, or 0 when the
                    // room has no warning for it.
                    var w = allExistWarningList.FirstOrDefault(w => w.ProductId == item.ProductId);
                    return new SparePartOperateRecord(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        ProductId = item.ProductId,
                        ProductName = item.ProductName,
                        Count = item.Num,
                        InventoryOperateType = InventoryOperateTypeEnum.出库,
                        Remark = $"{item.ProductName}备件出库{storeRoom.RoomName}仓库{item.Num}{item.Unit},本仓库余量{w?.CurrentNum ?? 0}",
                        Operator = newStoreForm.OperatorId,
                        OperateName = newStoreForm.OperatorName
                    };
                }).ToList();
                await _sparePartOperateRecordRepository.InsertManyAsync(records);
                return newStoreForm.Id;
            }
            catch (Exception)
            {
                Logger.LogInformation($"OutStore.OutStoreAsync,参数：" + JsonConvert.SerializeObject(input));
                throw;
            }
        }

        /// <summary>
        /// 获取出库单
        /// </summary>
        public async Task<StoreFormDto> GetOutStoreFormAsync(Guid outStoreFormId)
        {
            // GetAsync throws when the id does not exist. The items are loaded explicitly because
            // the mapper reads StoreFormItems to set the room and enrich each line.
            var entity = await _storeFormRepository.GetAsync(outStoreFormId);
            await _storeFormRepository.EnsureCollectionLoadedAsync(entity, t => t.StoreFormItems);
            return await MapStoreFormEntityAsync(entity);
        }

        /// <summary>
        /// 出库单列表
        /// </summary>
        public async Task<PagedResultDto<StoreFormDto>> GetOutStoreFormListAsync(QueryInStoreFormDto param)
        {
            // Without a sort, the newest forms come first. Sorting is applied as a dynamic LINQ
            // string, so it must name properties of the form entity.
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                param.Sorting = "CreationTime DESC";
            }
            var query = await _storeFormRepository.WithDetailsAsync(f => f.StoreFormItems);
            // Only the three outbound form types are listed; the same set is counted when
            // numbering new forms.
            query = query.Where(f => f.FormType == StoreFormTypeEnum.备件出库 || f.FormType == StoreFormTypeEnum.生产领用 || f.FormType == StoreFormTypeEnum.其他出库);
            if (!param.Keyword.IsNullOrWhiteSpace())
            {
                // This product id query is not run on its own but becomes a subquery. The keyword
                // therefore matches a batch number or any item whose product name or code contains
                // it.
                var productIdQuery = (await _productRepository.GetQueryableAsync()).Where(p => p.ProductName.Contains(param.Keyword!) || p.ProductCode.Contains(param.Keyword!)).Select(p => p.Id);
                query = query.Where(f => f.Batch.Contains(param.Keyword)
                    || f.StoreFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
            }
            // Dates compare against CreationTime by whole days. The end bound is midnight after
            // EndDate, so every form created on the end day is included whatever time EndDate
            // carries.
            query = query.WhereIf(param.StartDate.HasValue, f => f.CreationTime >= param.StartDate.Value.Date)
                        .WhereIf(param.EndDate.HasValue, f => f.CreationTime < param.EndDate.Value.Date.AddDays(1));
            if (param.RoomId != null)
            {
                // A form matches when any of its items is in the room, since rooms are recorded
                // per item.
                query = query.Where(x => x.StoreFormItems.Any(i=>i.RoomId== param.RoomId));
            }
            // The total is counted before sorting and paging, so it reflects every matching form,
            // not just this page.
            var totalCount = await AsyncExecuter.LongCountAsync(query);
            query = query.OrderBy(param.Sorting).PageBy(param);
            var list = await AsyncExecuter.ToListAsync(query);
            var listDto = await MapStoreFormEntityListAsync(list);
            // The mapped page and total are written under a key derived from the query parameters
            // and expire five minutes after being set.
            var key = param.GetKey();
            //编写缓存
            await FormCaches.SetAsync(key, new StoreFormDtoCache { Items = listDto, TotalCount = totalCount },
                new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5) });
            return new PagedResultDto<StoreFormDto>(totalCount, listDto);
        }

        public async Task OutStoreFromWmsAsync(ImportOutStoreFormDto input)
        {
            // Import entry point: items are identified by product code and quantity, and the room
            // by its code, rather than by ids.
            if (input.Items == null || input.Items.Count == 0)
                throw new UserFriendlyException("出库的产品明细不能为空！");

            if (input.Items.Any(p => p.ProductCode.IsNullOrWhiteSpace()))
                throw new UserFriendlyException("产品编码不能为空！");

            var storeRoom = await _storeRoomRepository.FindAsync(r => r.RoomCode == input.RoomCode)
                            ?? throw new UserFriendlyException("编号[" + input.RoomCode + "]的仓库不存在！");

            //查询产品信息
            var allProductCodes = input.Items.Select(p => p.ProductCode).Distinct().ToList();
            // Products are fetched in one query for the distinct codes. Matching each line to its
            // product happens in memory, ignoring case.
            var allProductList = (await _productRepository.GetQueryableAsync())
                .Where(p => allProductCodes.Contains(p.ProductCode)).ToList();

            //转换出库明细：每个产品从其库存单元中按生产日期先后取数
            var allItemList = new List<OutStoreFormItemDto>();
            foreach (var item in input.Items)
            {
                var product = allProductList.FirstOrDefault(p => item.ProductCode.Equals(p.ProductCode, StringComparison.OrdinalIgnoreCase))
                              ?? throw new UserFriendlyException("编号[" + item.ProductCode + "]的产品不存在！");
                // Each line's quantity is split into SKU and count pairs within the found room.
                // Two lines for the same product are split separately.
                var skus = await _storeProductManager.GetSkusAsync(storeRoom.Id, product.Id, item.Num);
                allItemList.AddRange(skus.Select(s => new OutStoreFormItemDto { Num = s.Count, ProductSkuId = s.SkuId }));
            }

            //出库
            await OutStoreAsync(new CreateOutStoreFormDto
            {
                RoomId = storeRoom.Id,
                StoreFormRemark = "WMS出库",
                FormType = StoreFormOperateTypeEnum.Out,
                Items = allItemList
            });
        }
    }
}
