/*
 * Manages storage rooms: it creates, updates, lists and deletes them, reports per-room stock
 * totals and seeds starter data for a tenant. Create and update share one duplicate-code check and
 * rebuild the room's administrator list from the request, and CreateOrUpdateAsync picks between
 * them by whether an Id was sent. Deletion checks warning records first, stock totals sum product
 * SKU quantities per room, and seeding fills each reference table only when that table has no
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.Factories;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Products.ProductCategories;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.SparePart.Suppliers;
using Jalrinix.SparePart.Units;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Extension.DataManager;

namespace Jalrinix.SparePart.StoreRooms
{
    /// <summary>
    /// The class-level attribute applies to every public method, so each call needs an
    /// authenticated user.
    /// </summary>
    [Authorize]
    public class StoreAppService : ApplicationService, IStoreAppService
    {
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;
        private readonly IRepository<ProductUnitList, Guid> _productUnitListRepository;
        private readonly IRepository<FactoryEntity, Guid> _factoryRepository;
        /// <summary>
        /// Product categories are stored as data dictionary rows, so the category repository is
        /// typed on DataDictionary.
        /// </summary>
        private readonly IRepository<DataDictionary, Guid> _categoryRepository;
        private readonly IRepository<Supplier, Guid> _supplierRepository;
        private readonly IRepository<InventoryEntity, Guid> _inventoryRepository;
        private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;

        /// <summary>
        /// All repositories arrive through dependency injection and are only stored here.
        /// </summary>
        public StoreAppService(IRepository<StoreRoom, Guid> storeRoomRepository,
            IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository,
            IRepository<ProductUnitList, Guid> productUnitListRepository,
            IRepository<FactoryEntity, Guid> factoryRepository,
            IRepository<DataDictionary, Guid> categoryRepository,
            IRepository<Supplier, Guid> supplierRepository,
            IRepository<InventoryEntity, Guid> inventoryRepository,
            IRepository<StoreFormEntity, Guid> storeFormRepository,
            IRepository<ProductSku, Guid> productSkuRepository)
        {
            _storeRoomRepository = storeRoomRepository;
            _storeRoomWarningRepository = storeRoomWarningRepository;
            _productUnitListRepository = productUnitListRepository;
            _factoryRepository = factoryRepository;
            _categoryRepository = categoryRepository;
            _supplierRepository = supplierRepository;
            _inventoryRepository = inventoryRepository;
            _storeFormRepository = storeFormRepository;
            _productSkuRepository = productSkuRepository;
        }

        /// <summary>
        /// 新增
        /// </summary>
        public async Task<string> CreateAsync(CreateStoreDto input)
        {
            // The duplicate check matches on RoomCode alone, so a second room with an existing
            // code is rejected before anything is mapped or inserted.
            var repeatCode = await _storeRoomRepository.FindAsync(x => x.RoomCode == input.RoomCode);
            if (repeatCode != null)
            {
                throw new UserFriendlyException("库房编码不能重复");
            }

            var storeEntity = ObjectMapper.Map<CreateStoreDto, StoreRoom>(input);
            storeEntity.TenantId = CurrentTenant.Id;
            // Each administrator gets a fresh Guid and copies the tenant and room code from the
            // request; when AdminList is null the null-conditional leaves the collection null
            // instead of empty.
            storeEntity.StoreRoomAdministrators = input.AdminList?.Select(item => new StoreRoomAdministrator(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                RoomCode = input.RoomCode,
                UserId = item.UserId,
                AdminName = item.AdminName,
                IsDefaultAdmin = item.IsDefaultAdmin
            }).ToList();
            await _storeRoomRepository.InsertAsync(storeEntity);
            return "添加成功";
        }

        /// <summary>
        /// 修改
        /// </summary>
        public async Task<string> UpdateAsync(CreateStoreDto input)
        {
            // GetAsync throws when no room has this Id, so an update with an unknown Id fails here
            // before any checks.
            var editData = await _storeRoomRepository.GetAsync(m => m.Id == input.Id);
            // Loads the existing administrators so the collection is tracked before it is replaced
            // further down.
            await _storeRoomRepository.EnsureCollectionLoadedAsync(editData, s => s.StoreRoomAdministrators);
            var repeatCode = await _storeRoomRepository.FindAsync(x => x.RoomCode == input.RoomCode);
            // Excluding the edited room itself lets a room keep its own code: editing room A01 and
            // sending A01 again finds that same room, the Ids match, and no error is raised.
            if (repeatCode != null && repeatCode.Id != editData.Id)
            {
                throw new UserFriendlyException("库房编码不能重复");
            }

            // Only these five fields and the administrator list are taken from the input; other
            // fields such as IsUse keep their stored values.
            editData.RoomName = input.RoomName;
            editData.RoomCode = input.RoomCode;
            editData.RoomPosition = input.RoomPosition;
            editData.MaxLimit = input.MaxLimit;
            editData.DepartmentId = input.DepartmentId;
            // The administrator list is rebuilt rather than merged: every entry gets a new Guid on
            // each update and takes the room code from the input, so a changed code reaches the
            // new rows.
            editData.StoreRoomAdministrators = input.AdminList?.Select(item => new StoreRoomAdministrator(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                RoomCode = input.RoomCode,
                UserId = item.UserId,
                AdminName = item.AdminName,
                IsDefaultAdmin = item.IsDefaultAdmin
            }).ToList();
            await _storeRoomRepository.UpdateAsync(editData);
            return "修改成功";
        }

        [Route("/api/app/store/create-or-update")]
        public async Task<string> CreateOrUpdateAsync(CreateStoreDto input)
        {
            // An Id in the request means edit and its absence means create, so a client can call
            // one route for both.
            if (input.Id.HasValue)
            {
                return await UpdateAsync(input);
            }

            return await CreateAsync(input);
        }

        /// <summary>
        /// 返回所有库房列表
        /// </summary>
        public async Task<List<StoreRoomDto>> GetAllListAsync()
        {
            // WithDetailsAsync includes the administrators, so each returned DTO can carry its
            // room's admins without further queries.
            var queryable = await _storeRoomRepository.WithDetailsAsync(s=>s.StoreRoomAdministrators);
            queryable = queryable.OrderBy(s => s.RoomName);
            // AsyncExecuter runs the query asynchronously through the repository's provider, which
            // avoids tying this class to a specific ORM.
            var storeRooms = await AsyncExecuter.ToListAsync(queryable);
            return ObjectMapper.Map<List<StoreRoom>, List<StoreRoomDto>>(storeRooms);
        }

        public async Task<string> DeleteAsync(Guid id)
        {
            var warningQueryable = await _storeRoomWarningRepository.GetQueryableAsync();
            // Only warning rows for this room with a positive CurrentNum block deletion; a room
            // whose warning rows all show zero, or that has none, is deleted.
            if (warningQueryable.Any(w => w.RoomId == id && w.CurrentNum > 0))
            {
                // The message goes through the localizer L, unlike the other messages here, which
                // are returned as literal strings.
                throw new UserFriendlyException(L["该仓库存在有库存的物品禁止删除！"]);
            }
            await _storeRoomRepository.DeleteAsync(id);
            return "删除成功！";
        }

        /// <summary>
        /// 获取库存统计
        /// </summary>
        public async Task<ListResultDto<StoreRoomStockDto>> GetRoomStockAsync()
        {
            List<StoreRoomStockDto> result = new();
            // Rooms are loaded once, then one sum query runs per room, so three rooms cost one
            // list query plus three sum queries.
            var storeRoomList = await _storeRoomRepository.GetListAsync();
            foreach (var room in storeRoomList)
            {
                // The total is the sum of Num over every SKU whose RoomId matches; for example,
                // SKUs with Num 5 and 7 in a room give a Stock of 12.
                var stock = await AsyncExecuter.SumAsync((await _productSkuRepository.GetQueryableAsync()).Where(x => x.RoomId == room.Id).Select(x => x.Num));
                result.Add(new StoreRoomStockDto()
                {
                    RoomId = room.Id,
                    RoomName = room.RoomName,
                    Stock = stock
                });
            }
            // Results keep the order in which GetListAsync returned the rooms.
            return new ListResultDto<StoreRoomStockDto>(result);
        }


        /// <summary>
        /// 初始化仓管数据
        /// </summary>
        public async Task<bool> InitStoreTestDataAsync(Guid? tenant=null)
        {
            // Switches the tenant context for everything inside the using block, so the seeded
            // rows, counts and save all run under the given tenant; the previous tenant is
            // restored when the block exits.
            using (CurrentTenant.Change(tenant))
            {
                #region 仓库对象

                // Each section checks only its own table, so seeding is per table: if rooms
                // already exist but categories do not, only the categories are added.
                var storeCount = (await _storeRoomRepository.GetQueryableAsync()).Count();
                if (storeCount == 0)
                {
                    List<StoreRoom> storeRoomList = new List<StoreRoom>();
                    // MaxLimit is set as text, matching the string type the entity declares for
                    // it.
                    storeRoomList.Add(new StoreRoom(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        RoomName = "A01仓库",
                        RoomCode = "A01",
                        RoomPosition = "成都",
                        MaxLimit = "100",
                        IsUse = true
                    });
                    storeRoomList.Add(new StoreRoom(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        RoomName = "A02仓库",
                        RoomCode = "A02",
                        RoomPosition = "成都",
                        MaxLimit = "100",
                        IsUse = true
                    });
                    
                    await _storeRoomRepository.InsertManyAsync(storeRoomList);
                }

                #endregion


                #region 物品类别对象

                var categoryCount = (await _categoryRepository.GetQueryableAsync()).Count();
                if (categoryCount == 0)
                {
                    List<DataDictionary> categoryList = new List<DataDictionary>();
                    
                    // Every category row shares the same CategoryCode, which groups them into one
                    // dictionary, and Code identifies each entry within it.
                    categoryList.Add(new DataDictionary(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        CategoryCode = ProductCategoryManager.CategoryDictionaryCode,
                        Code = "001",
                        ParentCode = "",
                        Name = "油品",
                        Value = "油品",
                    });
                    
                    categoryList.Add(new DataDictionary(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        CategoryCode = ProductCategoryManager.CategoryDictionaryCode,
                        Code = "002",
                        ParentCode = "",
                        Name = "辅材",
                        Value = "辅材",
                    });
                    
                    categoryList.Add(new DataDictionary(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        CategoryCode = ProductCategoryManager.CategoryDictionaryCode,
                        Code = "003",
                        ParentCode = "",
                        Name = "五金",
                        Value = "五金",
                    });
                    
                    // Child entries point to their parent through ParentCode and extend the
                    // parent's code by three digits, so 001001 and 001002 both sit under 001.
                    categoryList.Add(new DataDictionary(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        CategoryCode = ProductCategoryManager.CategoryDictionaryCode,
                        Code = "001001",
                        ParentCode = "001",
                        Name = "润滑油",
                        Value = "润滑油",
                    });
                    
                    categoryList.Add(new DataDictionary(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        CategoryCode = ProductCategoryManager.CategoryDictionaryCode,
                        Code = "001002",
                        ParentCode = "001",
                        Name = "液压油",
                        Value = "液压油",
                    });
                    
                    await _categoryRepository.InsertManyAsync(categoryList);
                }

                #endregion


                #region 物品制造厂

                // Factories and suppliers are seeded with only the fields set here, two of each,
                // with the tenant set explicitly on every row.
                var factoryCount = (await _factoryRepository.GetQueryableAsync()).Count();
                if (factoryCount == 0)
                {
                    List<FactoryEntity> factoryList = new List<FactoryEntity>();
                    
                    factoryList.Add(new FactoryEntity(GuidGenerator.Create())
                    {TenantId = CurrentTenant.Id, FactoryName = "联想"});
                    
                    factoryList.Add(new FactoryEntity(GuidGenerator.Create())
                    {TenantId = CurrentTenant.Id, FactoryName = "DELL"});
                    
                    await _factoryRepository.InsertManyAsync(factoryList);
                }

                #endregion


                #region 供应商

                var supplierCount = (await _supplierRepository.GetQueryableAsync()).Count();
                if (supplierCount == 0)
                {
                    List<Supplier> supplierList = new List<Supplier>();
                    
                    supplierList.Add(new Supplier(GuidGenerator.Create())
                    {TenantId = CurrentTenant.Id, SupplierName = "成都戴尔总代理", SupplierAddress = "成都"});
                    
                    supplierList.Add(new Supplier(GuidGenerator.Create())
                    {TenantId = CurrentTenant.Id, SupplierName = "成都联想直营店", SupplierAddress = "成都"});
                    
                    await _supplierRepository.InsertManyAsync(supplierList);
                }

                #endregion


                #region 计量单位

                var productUnitCount = (await _productUnitListRepository.GetQueryableAsync()).Count();
                if (productUnitCount == 0)
                {
                    List<ProductUnitList> unitList = new List<ProductUnitList>();
                    
                    // Units take the Guid, tenant and unit name through the constructor rather
                    // than through an initializer.
                    unitList.Add(new ProductUnitList(GuidGenerator.Create(),
                        CurrentTenant.Id, "件"));
                    
                    unitList.Add(new ProductUnitList(GuidGenerator.Create(),
                        CurrentTenant.Id, "个"));
                    
                    unitList.Add(new ProductUnitList(GuidGenerator.Create(),
                        CurrentTenant.Id, "卷"));

                    await _productUnitListRepository.InsertManyAsync(unitList);
                }

                #endregion

                // Saving inside the using block flushes every insert while the chosen tenant is
                // still active, before the scope reverts.
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            // Returns true whenever the method completes, whether or not any section actually
            // inserted rows.
            return true;
        }
    }
}
