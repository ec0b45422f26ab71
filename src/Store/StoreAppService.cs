/*
 * Manages storage rooms for the current tenant. It creates and edits rooms together with their
 * administrator lists, lists rooms, deletes a room only when none of its warning records shows
 * stock, seeds sample reference data per tenant, and sums SKU quantities per room.
 * CreateOrUpdateAsync sends the input to UpdateAsync or CreateAsync, and both first look the
 * RoomCode up so that two rooms cannot share a code. All reads and writes go through ABP
 * repositories that the constructor receives.
 */
using AutoMapper.Internal.Mappers;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Application.Services;
using Jalrinix.SparePart.Store.Dto;
using Jalrinix.SparePart.Order.Dto;
using static Jalrinix.SparePart.SparePartConsts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Microsoft.AspNetCore.Authorization;
using Jalrinix.SparePart.Apply.Dto;
using Jalrinix.SparePart.Coder;
using Jalrinix.SparePart.Suppier.Dto;
using Extension.DataManager;

using Volo.Abp.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp;
using SparePart.Core;
using Jalrinix.SparePart.Districts;

namespace Jalrinix.SparePart.Store
{
    /// <summary>
    /// A bare Authorize with no policy applies to every method of the class, so any authenticated
    /// caller may use each of them, including the seeding method.
    /// </summary>
    [Authorize]
    public class StoreAppService : ApplicationService, IStoreAppService
    {
        /// <summary>
        /// Each repository is assigned once in the constructor by ABP dependency injection and
        /// never reassigned.
        /// </summary>
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        /// <summary>
        /// Warning rows link to a room through RoomId and carry CurrentNum, and DeleteAsync reads
        /// them to decide whether a room still holds goods.
        /// </summary>
        private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;
        private readonly IRepository<ProductUnitList, Guid> _productUnitListRepository;
        private readonly IRepository<FactoryEntity, Guid> _factoryRepository;
        /// <summary>
        /// The DataDictionary repository serves as the category store, and the seeding method
        /// writes hierarchical category rows into it.
        /// </summary>
        private readonly IRepository<DataDictionary, Guid> _categoryRepository;
        private readonly IRepository<Supplier, Guid> _supplierRepository;
        private readonly IRepository<InventoryEntity, Guid> _inventoryRepository;
        private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
        /// <summary>
        /// SKU rows carry RoomId and Num, and GetRoomStockAsync totals Num per room.
        /// </summary>
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;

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

        public async Task<string> CreateAsync(CreateStoreDto input)
        {
            // FindAsync returns null when no room has this code, so any non-null result means the
            // code is already taken.
            var findData = await _storeRoomRepository.FindAsync(x => x.RoomCode == input.RoomCode);
            if (findData != null)
            {
                throw new UserFriendlyException("库房编码不能重复",logLevel: LogLevel.Warning);
            }
            var saveData = ObjectMapper.Map<CreateStoreDto, StoreRoom>(input);
            // The tenant is set after mapping, so the stored TenantId comes from the ambient
            // tenant and not from anything the mapper copied.
            saveData.TenantId = CurrentTenant.Id;
            // Each administrator gets a new Guid and repeats the room's code, and a null AdminList
            // leaves the collection null instead of empty.
            saveData.StoreRoomAdministrators = input.AdminList?.Select(item => new StoreRoomAdministrator(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                RoomCode = input.RoomCode,
                UserId = item.UserId,
                AdminName = item.AdminName,
                IsDefaultAdmin = item.IsDefaultAdmin
            }).ToList();
            await _storeRoomRepository.InsertAsync(saveData);
            return "添加成功";
        }

        public async Task<string> UpdateAsync(CreateStoreDto input)
        {
            // GetAsync throws when no room matches the Id, so updating a missing room fails before
            // any check runs.
            var editData = await _storeRoomRepository.GetAsync(m => m.Id == input.Id);
            // The administrators are loaded explicitly so that the collection replaced below is
            // the room's current one and not an unloaded navigation.
            await _storeRoomRepository.EnsureCollectionLoadedAsync(editData, s => s.StoreRoomAdministrators);
            var findData = await _storeRoomRepository.FindAsync(x => x.RoomCode == input.RoomCode);
            // The room being edited is excluded, so keeping its own code passes. For example,
            // editing room X whose code is A01 without changing it finds X itself, the Ids match
            // and no exception is thrown.
            if (findData != null && findData.Id != editData.Id) {
                throw new UserFriendlyException("库房编码不能重复", logLevel: LogLevel.Warning);
            }
            
            // Only name, code, position, MaxLimit and department are copied, and other stored
            // fields such as IsUse keep their values.
            editData.RoomName = input.RoomName;
            editData.RoomCode = input.RoomCode;
            editData.RoomPosition = input.RoomPosition;
            editData.MaxLimit = input.MaxLimit;
            editData.DepartmentId = input.DepartmentId;
            // The whole administrator list is rebuilt with fresh Guids on every update, using the
            // possibly changed RoomCode. Existing administrator objects are not reused, and a null
            // AdminList sets the collection to null.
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

        /// <summary>
        /// The explicit route gives this combined save action a fixed URL instead of the one ABP
        /// would derive from the method name.
        /// </summary>
        [Route("/api/app/store/create-or-update")]
        public async Task<string> CreateOrUpdateAsync(CreateStoreDto input)
        {
            // Only the presence of an Id picks the path. Any Id, even one that matches no room,
            // goes to UpdateAsync, where GetAsync throws.
            if (input.Id.HasValue)
            {
                return await UpdateAsync(input);
            }
            return await CreateAsync(input);
        }

        public async Task<List<StoreRoomDto>> GetAllListAsync()
        {
            // The administrators are eager-loaded so that the mapped DTOs include them, and the
            // rooms are sorted by name before the query runs.
            var queryable = await _storeRoomRepository.WithDetailsAsync(s => s.StoreRoomAdministrators);
            queryable = queryable.OrderBy(s => s.RoomName);
            var list = await AsyncExecuter.ToListAsync(queryable);
            return ObjectMapper.Map<List<StoreRoom>, List<StoreRoomDto>>(list);
        }
        public async Task<string> DeleteAsync(Guid id)
        {
            // 如果仓库物品已出库完，则可删除
            var queryable = await _storeRoomWarningRepository.GetQueryableAsync();
            // Only warning rows with a positive CurrentNum block deletion. A room with no warning
            // rows, or with every CurrentNum at zero or below, can be deleted.
            if (queryable.Any(w => w.RoomId == id && w.CurrentNum > 0))
            {
                // The message goes through the localizer L, unlike the fixed strings in the other
                // methods.
                throw new UserFriendlyException(L["该仓库存在有库存的物品禁止删除！"],logLevel: LogLevel.Warning);
            }

            await _storeRoomRepository.DeleteAsync(id);
            return "删除成功！";
        }
        /// <summary>
        /// 初始化库房的测试数据
        /// </summary>
        /// <returns></returns>
        public async Task<bool> InitStoreTestDataAsync(Guid? tenant = null)
        {
            // Changing the tenant scopes the repository filters and CurrentTenant.Id to the given
            // tenant until the using block ends, and a null argument means the host.
            using (CurrentTenant.Change(tenant))
            {
                // Each reference table is seeded only when it is empty for that tenant, so
                // repeated calls add no duplicates. A table holding even one row is left
                // untouched, even if other tables are empty.
                var count = (await _storeRoomRepository.GetQueryableAsync()).Count();
                if (count == 0)
                {
                    List<StoreRoom> storeRoomInfos = new List<StoreRoom>();
                    storeRoomInfos.Add(new StoreRoom(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        RoomName = "A01仓库",
                        RoomCode = "A01",
                        RoomPosition = "成都",
                        MaxLimit = "100",
                        IsUse = true
                    });
                    storeRoomInfos.Add(new StoreRoom(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        RoomName = "A02仓库",
                        RoomCode = "A02",
                        RoomPosition = "成都",
                        MaxLimit = "100",
                        IsUse = true
                    });
                    await _storeRoomRepository.InsertManyAsync(storeRoomInfos);
                }
                count = (await _categoryRepository.GetQueryableAsync()).Count();
                if (count == 0)
                {
                    List<DataDictionary> categorys = new List<DataDictionary>();

                    // Top-level categories have an empty ParentCode, and a child's Code is its
                    // parent's Code with three more digits appended, as 001001 sits under 001.
                    categorys.Add(new DataDictionary(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        CategoryCode = "s",
                        Code = "001",
                        ParentCode = "",
                        Name = "油品",
                        Value = "油品"
                    });
                    categorys.Add(new DataDictionary(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        CategoryCode = "s",
                        Code = "002",
                        ParentCode = "",
                        Name = "辅材",
                        Value = "辅材"
                    });
                    categorys.Add(new DataDictionary(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        CategoryCode = "s",
                        Code = "003",
                        ParentCode = "",
                        Name = "五金",
                        Value = "五金"
                    });
                    categorys.Add(new DataDictionary(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        CategoryCode = "s",
                        Code = "001001",
                        ParentCode = "001",
                        Name = "润滑油",
                        Value = "润滑油"
                    });
                    categorys.Add(new DataDictionary(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        CategoryCode = "s",
                        Code = "001002",
                        ParentCode = "001",
                        Name = "液压油",
                        Value = "液压油"
                    });
                    await _categoryRepository.InsertManyAsync(categorys);
                }

                count = (await _factoryRepository.GetQueryableAsync()).Count();
                if (count == 0)
                {
                    // Factories are seeded with names only.
                    var factorys = new List<FactoryEntity>();
                    factorys.Add(new FactoryEntity(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        FactoryName = "联想"
                    });
                    factorys.Add(new FactoryEntity(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        FactoryName = "DELL"
                    });
                    await _factoryRepository.InsertManyAsync(factorys);
                }

                count = (await _supplierRepository.GetQueryableAsync()).Count();
                if (count == 0)
                {
                    // Suppliers are seeded with a name and an address.
                    var suppliers = new List<Supplier>();
                    suppliers.Add(new Supplier(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        SupplierName = "成都戴尔总代理",
                        SupplierAddress = "成都"
                    });
                    suppliers.Add(new Supplier(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        SupplierName = "成都联想直营店",
                        SupplierAddress = "成都"

                    });
                    await _supplierRepository.InsertManyAsync(suppliers);
                }

                count = (await _productUnitListRepository.GetQueryableAsync()).Count();
                if (count == 0)
                {
                    var productUnits = new List<ProductUnitList>();

                    // ProductUnitList takes its id, tenant and unit name through the constructor
                    // instead of an object initializer.
                    productUnits.Add(new ProductUnitList(GuidGenerator.Create(), CurrentTenant.Id, "件"));
                    productUnits.Add(new ProductUnitList(GuidGenerator.Create(), CurrentTenant.Id, "个"));
                    productUnits.Add(new ProductUnitList(GuidGenerator.Create(), CurrentTenant.Id, "卷"));
                    await _productUnitListRepository.InsertManyAsync(productUnits);
                }
                // Saving inside the using block flushes all inserted rows while the requested
                // tenant is still active.
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            // The method returns true whether or not anything was inserted.
            return true;
        }
        public async Task<ListResultDto<StoreRoomStockDto>> GetRoomStockAsync()
        {
            List<StoreRoomStockDto> list = new List<StoreRoomStockDto>();
            // Every room visible to the current tenant is loaded, and one separate sum query then
            // runs for each room.
            var rooms = await _storeRoomRepository.GetListAsync();
            foreach (var room in rooms)
            {
                var q = await _productSkuRepository.GetQueryableAsync();
                // The sum runs in the database over the Num values of SKUs whose RoomId matches.
                // For example, a room holding two SKUs with Num 3 and 5 gets Stock 8.
                var sum = await AsyncExecuter.SumAsync(q.Where(x => x.RoomId == room.Id).Select(x => x.Num));
                list.Add(new StoreRoomStockDto() { RoomId = room.Id, RoomName = room.RoomName, Stock = sum });
            }
            // The result keeps the order in which GetListAsync returned the rooms, with no sorting
            // applied.
            return new ListResultDto<StoreRoomStockDto>(list);
        }
    }
}
