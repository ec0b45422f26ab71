/*
 * Keeps the storage areas of each store room as a tree stored in LevelCode, where every level adds
 * three zero-padded digits to the parent's code, so "001002" is the second child of root area
 * "001". CreateAsync and MoveAreaAsync give a node the next free number under its parent, one past
 * the highest existing sibling. MoveAreaAsync and ReOrderAreaAsync rewrite a node's code and then
 * rewrite its descendants by swapping the old code prefix for the new one. ParentLevelCode is
 * never stored: each returned DTO gets it by dropping the last three characters of LevelCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.Factories;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Products.ProductCategories;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.SparePart.Useless;
using Jalrinix.SparePart.SparePartOperateRecords;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.Units;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;


namespace Jalrinix.SparePart.StoreRooms
{
    /// <summary>
    /// The class-level Authorize attribute requires an authenticated user for every action of this
    /// service.
    /// </summary>
    [Authorize]
    public class StoreAreaAppService : SparePartAppService, IStoreAreaAppService
    {
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        /// <summary>
        /// Holds the area tree; level codes and AreaCode values are compared only among areas with
        /// the same RoomId.
        /// </summary>
        private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
        private readonly IRepository<StoreProductEntity, Guid> _storeProductRepository;
        private readonly IRepository<StoreRoomAdministrator, Guid> _storeRoomAdministratorRepository;
        private readonly IRepository<ProductNameList, Guid> _productNameListRepository;
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;
        private readonly IRepository<ProductCodeList, Guid> _productCodeListRepository;
        private readonly IRepository<StoreFormEntity, Guid> _storeFormEntityRepository;
        private readonly IRepository<StoreFormItemEntity, long> _storeFormItemEntityRepository;
        private readonly IRepository<RequestProductFormEntity, Guid> _requestProductFormRepository;
        private readonly IRepository<RequestProductFormItemEntity, long>
            _requestProductFormItemRepository;
        private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
        private readonly IRepository<SparePartOperateRecord, Guid> _sparePartOperateRecord;
        private readonly IRepository<ProductUnitList, Guid> _productUnitListRepository;
        private readonly IRepository<FactoryEntity, Guid> _factoryRepository;
        /// <summary>
        /// Used only by LinkProductCategoryAsync to check that a category code exists before it is
        /// linked.
        /// </summary>
        private readonly IProductCategoryManager _productCategoryManager;


        public StoreAreaAppService(
            IRepository<StoreRoom, Guid> storeRoomRepository,
            IRepository<StoreRoomArea, Guid> storeRoomAreaRepository,
            IRepository<StoreProductEntity, Guid> storeProductRepository,
            IRepository<StoreRoomAdministrator, Guid> storeRoomAdministratorRepository,
            IRepository<ProductNameList, Guid> productNameListRepository,
            IRepository<ProductSku, Guid> productSkuRepository,
            IRepository<ProductCodeList, Guid> productCodeListRepository,
            IRepository<StoreFormEntity, Guid> storeFormEntityRepository,
            IRepository<StoreFormItemEntity, long> storeFormItemEntityRepository,
            IRepository<RequestProductFormEntity, Guid> requestProductFormRepository,
            IRepository<RequestProductFormItemEntity, long> requestProductFormItemRepository,
            IRepository<InventoryEntity, Guid> inventoryEntityRepository,
            IRepository<SparePartOperateRecord, Guid> sparePartOperateRecord,
            IRepository<ProductUnitList, Guid> productUnitListRepository,
            IRepository<FactoryEntity, Guid> factoryRepository,
            IProductCategoryManager productCategoryManager
        )
        {
            _storeRoomRepository = storeRoomRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
            _storeProductRepository = storeProductRepository;
            _storeRoomAdministratorRepository = storeRoomAdministratorRepository;
            _productNameListRepository = productNameListRepository;
            _productSkuRepository = productSkuRepository;
            _productCodeListRepository = productCodeListRepository;
            _storeFormEntityRepository = storeFormEntityRepository;
            _storeFormItemEntityRepository = storeFormItemEntityRepository;
            _requestProductFormRepository = requestProductFormRepository;
            _requestProductFormItemRepository = requestProductFormItemRepository;
            _inventoryEntityRepository = inventoryEntityRepository;
            _sparePartOperateRecord = sparePartOperateRecord;
            _productUnitListRepository = productUnitListRepository;
            _factoryRepository = factoryRepository;
            _productCategoryManager = productCategoryManager;
        }

        /// <summary>
        ///     创建区域
        /// </summary>
        /// <param name="input"></param>
        public async Task<StoreAreaDto> CreateAsync(CreateStoreAreaDto input)
        {
            // AreaCode must be unique within one room only, so the same code may appear in
            // different rooms.
            if (await _storeRoomAreaRepository.FindAsync(x => x.AreaCode == input.AreaCode && x.RoomId == input.RoomId) != null)
            {
                throw new UserFriendlyException("库位编码不能重复");
            }

            // Null or blank becomes the empty string, which stands for the room's root level and
            // keeps the Length and StartsWith calls below working.
            if (input.ParentLevelCode.IsNullOrWhiteSpace()) input.ParentLevelCode = "";

            // A non-empty parent code must match an existing area in the same room.
            if ((input.ParentLevelCode != "") && !((await _storeRoomAreaRepository.GetQueryableAsync()).Any(c => c.RoomId == input.RoomId && c.LevelCode == input.ParentLevelCode)))
            {
                throw new UserFriendlyException(L["父级{0}不存在！", input.ParentLevelCode]);
            }


            // When the room does not exist and a parent code was given, the parent check above
            // fails first, since no areas carry that RoomId.
            if (await _storeRoomRepository.FindAsync(input.RoomId) == null)
            {
                throw new UserFriendlyException(L["对应RoomId的仓库不存在！"]);
            }

            // Picks the highest direct child: exactly three characters longer than the parent and
            // starting with it. Siblings all have the same length and zero-padded digits, so
            // descending string order equals numeric order; with children "001001" and "001004"
            // under "001" it returns "001004".
            var lastArea = (await _storeRoomAreaRepository.GetQueryableAsync())
                .Where(c => c.RoomId == input.RoomId)
                .Where(c => c.LevelCode.Length == input.ParentLevelCode.Length + 3 && c.LevelCode.StartsWith(input.ParentLevelCode))
                .OrderByDescending(c => c.LevelCode)
                .FirstOrDefault();

            var newNumber = 1;
            if (lastArea != null)
            {
                // Strips the parent prefix and parses the rest: "001004" gives "004", then 4, so
                // newNumber is 5. Numbers freed by deletion are not reused, because counting
                // always continues from the maximum.
                newNumber = (int.Parse(lastArea.LevelCode.Substring(input.ParentLevelCode.Length))) + 1;
            }

            // 5 becomes "005", giving "001005". PadLeft only pads and never truncates, so the
            // three-digit scheme covers numbers 1 to 999 under one parent.
            var newCode = input.ParentLevelCode + newNumber.ToString().PadLeft(3, '0');

            var newArea = new StoreRoomArea(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                RoomId = input.RoomId,
                AreaName = input.AreaName,
                AreaCode = input.AreaCode,
            };
            newArea.SetLevelCode(newCode);

            var storeArea = await _storeRoomAreaRepository.InsertAsync(newArea);

            var storeAreaDto = ObjectMapper.Map<StoreRoomArea, StoreAreaDto>(storeArea);
            // Drops the last three characters: "001005" gives parent "001", and a root code such
            // as "005" gives "".
            storeAreaDto.ParentLevelCode = storeAreaDto.LevelCode.Substring(0, storeAreaDto.LevelCode.Length - 3);

            return storeAreaDto;
        }

        /// <summary>
        ///     修改区域
        /// </summary>
        /// <param name="input"></param>
        public async Task<StoreAreaDto> UpdateAsync(UpdateStoreAreaDto input)
        {
            // GetAsync throws when no area has this id, so the rest of the method can assume the
            // area exists.
            var area = await _storeRoomAreaRepository.GetAsync(input.Id);
            var sameCodeArea = await _storeRoomAreaRepository.FindAsync(x => x.AreaCode == input.AreaCode && x.RoomId == area.RoomId);
            // The area itself is excluded, so saving with an unchanged AreaCode passes the check.
            if (sameCodeArea != null && sameCodeArea.Id != area.Id)
            {
                throw new UserFriendlyException("库位编码不能重复");
            }
            // Only name and code change here; an area's place in the tree changes only through
            // MoveAreaAsync or ReOrderAreaAsync.
            area.AreaName = input.AreaName;
            area.AreaCode = input.AreaCode;
            area = await _storeRoomAreaRepository.UpdateAsync(area);
            var storeAreaDto = ObjectMapper.Map<StoreRoomArea, StoreAreaDto>(area);
            storeAreaDto.ParentLevelCode = storeAreaDto.LevelCode.Substring(0, storeAreaDto.LevelCode.Length - 3);
            return storeAreaDto;
        }

        /// <summary>
        ///     删除
        /// </summary>
        /// <param name="id"></param>
        public async Task DeleteAsync(Guid id)
        {
            var area = await _storeRoomAreaRepository.GetAsync(id);

            // Any other area in the room whose code starts with this one is a descendant, so only
            // leaf areas can be deleted.
            if ((await _storeRoomAreaRepository.GetQueryableAsync())
                .Any(a => a.RoomId == area.RoomId && a.LevelCode.StartsWith(area.LevelCode) && a.LevelCode != area.LevelCode))
            {
                throw new UserFriendlyException(L["该区域包含子区域，请先删除子区域！"]);
            }

            // Deletion is refused as soon as any SKU names this area as its ShelfId, whatever its
            // stock quantity.
            if ((await _productSkuRepository.GetQueryableAsync()).Any(k => k.ShelfId == id))
            {
                throw new UserFriendlyException(L["该区域包含有库存的产品禁止删除！"]);
            }

            await _storeRoomAreaRepository.DeleteAsync(id);
        }

        /// <summary>
        ///     获取列表
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<List<StoreAreaDto>> GetListAsync(QueryStoreAreaDto param)
        {
            //获取所有节点
            var query = await _storeRoomAreaRepository.WithDetailsAsync();
            // WhereIf adds the filter only when its condition is true, so without a RoomId the
            // areas of every room are returned.
            query = query.WhereIf(param.RoomId != null, a => a.RoomId == param.RoomId);
            // Returns all descendants of the given parent at any depth, not just its direct
            // children, and leaves the parent itself out because of the Length comparison.
            query = query.WhereIf(!param.ParentLevelCode.IsNullOrWhiteSpace(), c => c.LevelCode.Length > param.ParentLevelCode.Length && c.LevelCode.StartsWith(param.ParentLevelCode));
            // Sorting by LevelCode lists each parent directly before its subtree, for example
            // "001", "001001", "001002", "002".
            query = query.OrderBy(c => c.LevelCode);
            var list = await AsyncExecuter.ToListAsync(query);

            // 转换类型
            var dtos = ObjectMapper.Map<List<StoreRoomArea>, List<StoreAreaDto>>(list);

            // Same derivation as in CreateAsync: parent code is LevelCode minus its last three
            // characters.
            dtos.ForEach(dto => dto.ParentLevelCode = dto.LevelCode.Substring(0, dto.LevelCode.Length - 3));

            return dtos;
        }


        [HttpPost]
        public async Task MoveAreaAsync(MoveAreaDto input)
        {
            var area = await _storeRoomAreaRepository.GetAsync(input.AreaId);
            StoreRoomArea? toArea = null;

            // A null ToAreaId moves the area to the root level of its room.
            if (input.ToAreaId != null)
            {
                toArea = await _storeRoomAreaRepository.GetAsync(input.ToAreaId.Value);
            }
            if (toArea != null && toArea.RoomId != area.RoomId)
            {
                throw new UserFriendlyException(L["移动的仓位不在同一仓库。"]);
            }
            // An area cannot go under itself or one of its own descendants.
            if (toArea != null && toArea.LevelCode.StartsWith(area.LevelCode))
            {
                throw new UserFriendlyException(L["不能移动到自身或其子仓位下。"]);
            }

            // When the area's current parent code already equals the target's code, or "" for the
            // root, the method returns without renumbering anything.
            if (area.LevelCode.Substring(0, area.LevelCode.Length - 3) == (toArea?.LevelCode ?? "")) return;
            var newParentCode = toArea?.LevelCode ?? "";

            // Uses the same max-plus-one numbering as CreateAsync, under the new parent: if "002"
            // has children up to "002003", the moved area becomes "002004".
            var lastToArea = (await _storeRoomAreaRepository.GetQueryableAsync())
                .Where(c => c.RoomId == area.RoomId)
                .Where(c => c.LevelCode.Length == newParentCode.Length + 3 && c.LevelCode.StartsWith(newParentCode))
                .OrderByDescending(c => c.LevelCode)
                .FirstOrDefault();

            var newNumber = 1;
            if (lastToArea != null)
            {
                newNumber = int.Parse(lastToArea.LevelCode.Substring(newParentCode.Length)) + 1;
            }

            var newCode = newParentCode + newNumber.ToString().PadLeft(3, '0');
            // The old code is kept because the descendants still carry it as their prefix until
            // they are rewritten below.
            var oldCode = area.LevelCode;

            area.LevelCode = newCode;
            await _storeRoomAreaRepository.UpdateAsync(area);
            // 修改其所有子仓位节点
            var children = (await _storeRoomAreaRepository.GetQueryableAsync()).Where(c => c.RoomId == area.RoomId && c.LevelCode.StartsWith(oldCode) && c.LevelCode.Length > oldCode.Length).ToList();
            // Descendants are found by the old prefix, and only after the moved node itself has
            // been saved with its new code.
            children.ForEach(c =>
            {
                // Prefix swap: child "001002007" with oldCode "001002" and newCode "003001"
                // becomes "003001007", so depth and relative order are kept.
                var newChildCode = newCode + c.LevelCode.Substring(oldCode.Length);
                c.SetLevelCode(newChildCode);
            });

            await _storeRoomAreaRepository.UpdateManyAsync(children);
        }

        [HttpPost]
        public async Task ReOrderAreaAsync(ReOrderAreaDto input)
        {
            // Only the listed ids that belong to input.RoomId are loaded.
            var areas = (await _storeRoomAreaRepository.GetQueryableAsync()).Where(c => c.RoomId == input.RoomId && input.AreaIds.Contains(c.Id)).ToList();
            // All selected areas must have the same parent code, meaning they are siblings.
            if (areas.Select(c => c.LevelCode[..(c.LevelCode.Length - 3)]).Distinct().Count() > 1)
            {
                throw new UserFriendlyException(L["所选类别必须是在同一父类下的同一级。"]);
            }

            var parentCode = areas.Select(c => c.LevelCode[..(c.LevelCode.Length - 3)]).FirstOrDefault();
            // The number of direct children under that parent must equal the number of ids sent,
            // so the caller has to list every sibling, not a subset.
            if ((await _storeRoomAreaRepository.GetQueryableAsync()).Where(c => c.RoomId == input.RoomId && c.LevelCode.Length == parentCode.Length + 3 && c.LevelCode.StartsWith(parentCode)).ToList().Count != input.AreaIds.Count)
            {
                throw new UserFriendlyException(L["未提供同级别的所有Id。"]);
            }

            // A sibling's position in AreaIds becomes its new number: with parent "002" and ids
            // [B, A], B becomes "002001" and A becomes "002002".
            for (int i = 0; i < input.AreaIds.Count; i++)
            {
                // Each area is read again inside the loop, after the updates of earlier
                // iterations.
                var area = (await _storeRoomAreaRepository.GetQueryableAsync()).First(c => c.Id == input.AreaIds[i]);
                var oldCode = area.LevelCode;
                var newCode = parentCode + (i + 1).ToString().PadLeft(3, '0');
                area.SetLevelCode(newCode);
                await _storeRoomAreaRepository.UpdateAsync(area);

                // 修改其所有子仓位节点
                var children = (await _storeRoomAreaRepository.GetQueryableAsync()).Where(c => c.RoomId == input.RoomId && c.LevelCode.StartsWith(oldCode) && c.LevelCode.Length > oldCode.Length).ToList();
                children.ForEach(c =>
                {
                    // Replaces the leading oldCode characters with newCode and keeps the rest of
                    // the child's code.
                    var newChildCode = newCode + c.LevelCode.Substring(oldCode.Length);
                    c.SetLevelCode(newChildCode);
                });

                await _storeRoomAreaRepository.UpdateManyAsync(children);
            }
        }

        public async Task LinkProductCategoryAsync(Store.StoreArea.StoreAreaLinkProductCategoryDto input)
        {
            var area = await _storeRoomAreaRepository.GetAsync(input.StoreAreaId);

            // Removes every link whose code is not in the input, so an empty CategoryCodes list
            // clears all links.
            area.ProductCategories.RemoveAll(x => !input.CategoryCodes.Contains(x.CategoryCode));
            foreach (var code in input.CategoryCodes)
            {
                // Codes with no matching category are skipped silently instead of raising an
                // error.
                var category = await _productCategoryManager.FindByCodeAsync(code);
                if (category != null)
                {
                    // Called for every known code in the input, including codes that were already
                    // linked and survived the removal step.
                    area.AddProductCategory(code);
                }
            }

            // The true argument is ABP's autoSave flag, which saves the changes right away instead
            // of waiting for the unit of work to finish.
            await _storeRoomAreaRepository.UpdateAsync(area, true);
        }
    }
}
