/*
 * Manages the storage areas of a store room as a tree whose position is held in a level code made
 * of three-digit segments, so "001002" is the second child of the first top-level area in its
 * room. Create and move append a node after the largest existing sibling code, while reorder
 * renumbers a whole sibling set in the order the caller gives. Both move and reorder rewrite every
 * descendant by swapping the old prefix for the new one. Parent codes returned to callers are
 * never stored but recomputed by dropping the last three characters. Deletion is refused while an
 * area has descendants or SKUs shelved on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Store.StoreArea;
using Microsoft.AspNetCore.Authorization;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Microsoft.AspNetCore.Mvc;
using Jalrinix.AbpExtensions.Core;
using Jalrinix.SparePart.SparePart;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Store;

/// <summary>
/// Every endpoint of this service requires an authenticated caller; no finer permission is checked
/// here.
/// </summary>
[Authorize]
public class StoreAreaAppService : SparePartAppService, IStoreAreaAppService
{
    private readonly IRepository<StoreRoom,Guid> _storeRoomRepository;
    private readonly IRepository<StoreRoomArea,Guid> _storeRoomAreaRepository;
    private readonly IRepository<StoreProductEntity,Guid> _storeProductRepository;
    private readonly IRepository<StoreRoomAdministrator,Guid> _storeRoomAdministratorRepository;
    private readonly IRepository<ProductNameList, Guid> _productNameListRepository;
    private readonly IRepository<ProductSku, Guid> _productSkuRepository;
    private readonly IRepository<ProductCodeList, Guid> _productCodeListRepository;
    private readonly IRepository<StoreFormEntity, Guid> _storeFormEntityRepository;
    private readonly IRepository<StoreFormItemEntity, long> _storeFormItemEntityRepository;
    private readonly IRepository<RequestProductFormEntity, Guid> _requestProductFormRepository;
    private readonly IRepository<RequestProductFormItemEntity, long> _requestProductFormItemRepository;
    private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
    private readonly IRepository<SparePartOperateRecord, Guid> _sparePartOperateRecord;
    private readonly IRepository<ProductUnitList, Guid> _productUnitListRepository;
    private readonly IRepository<FactoryEntity, Guid> _factoryRepository;
    private readonly IProductCategoryManager _productCategoryManager;
    /// <summary>
    /// Only stores the injected repositories and the category manager; no work is done until a
    /// method is called.
    /// </summary>
    public StoreAreaAppService(IRepository<StoreRoom,Guid> storeRoomRepository,IRepository<StoreRoomArea, Guid> storeRoomAreaRepository,
        IRepository<StoreProductEntity, Guid> storeProductRepository, IRepository<StoreRoomAdministrator, Guid> storeRoomAdministratorRepository,
        IRepository<ProductNameList, Guid> productNameListRepository, IRepository<ProductSku, Guid> productSkuRepository,
        IRepository<ProductCodeList, Guid> productCodeListRepository,
        IRepository<StoreFormEntity, Guid> storeFormEntityRepository, IRepository<StoreFormItemEntity, long> storeFormItemEntityRepository,
        IRepository<RequestProductFormEntity, Guid> requestProductFormRepository, IRepository<RequestProductFormItemEntity, long> requestProductFormItemRepository,
        IRepository<InventoryEntity, Guid> inventoryEntityRepository, IRepository<SparePartOperateRecord, Guid> sparePartOperateRecord,
        IRepository<ProductUnitList, Guid> productUnitListRepository, IRepository<FactoryEntity, Guid> factoryRepository, IProductCategoryManager productCategoryManager)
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


    public async Task<StoreAreaDto> CreateAsync(CreateStoreAreaDto input)
    {
        // Area codes need only be unique within one room, so the same code may exist in two rooms.
        var findArea = await _storeRoomAreaRepository.FindAsync(x => x.AreaCode == input.AreaCode && x.RoomId == input.RoomId);
        if (findArea != null)
        {
            throw new UserFriendlyException("库位编码不能重复");
        }

        if (input.ParentLevelCode.IsNullOrWhiteSpace())
        {
            // An empty parent code means the new area becomes a top-level node, and the sibling
            // query below then matches three-character codes.
            input.ParentLevelCode = "";    //空表示设置到第一级
        }

        // A non-empty parent must already exist in the same room, otherwise the new code would
        // hang under a missing node.
        if (input.ParentLevelCode != "" && !(await _storeRoomAreaRepository.GetQueryableAsync()).Any(c => c.RoomId == input.RoomId && c.LevelCode == input.ParentLevelCode))
        {
            throw new UserFriendlyException(L["父级{0}不存在！", input.ParentLevelCode]);
        }

        if (await _storeRoomRepository.FindAsync(input.RoomId) == null)
        {
            throw new UserFriendlyException(L["对应RoomId的仓库不存在！"]);
        }

        //之前最大的level+1
        var previousLargest = (await _storeRoomAreaRepository
                .GetQueryableAsync())
                .Where(c=>c.RoomId == input.RoomId)
                .Where(c => c.LevelCode.Length == input.ParentLevelCode.Length + 3
                  && c.LevelCode.StartsWith(input.ParentLevelCode))
                .OrderByDescending(c => c.LevelCode).FirstOrDefault();

        // Codes of one level share the same length and are zero-padded, so descending string order
        // equals numeric order. With parent "001" and largest child "001003", the substring after
        // the parent is "003", giving 4 and the code "001004".
        int newNumber = 1;
        //只有一级时非上述查询。
        if (previousLargest != null)
        {
            // Without siblings the numbering starts at 1, so the first child of "001" gets
            // "001001".
            newNumber = int.Parse(previousLargest.LevelCode.Substring(input.ParentLevelCode.Length)) + 1;
        }

        var levelCode = input.ParentLevelCode + newNumber.ToString().PadLeft(3, '0');

        var newEntity = new StoreRoomArea(GuidGenerator.Create())
        {
            TenantId = CurrentTenant.Id,
            RoomId = input.RoomId,
            AreaName = input.AreaName,
            AreaCode= input.AreaCode
        };
        // SetLevelCode is used rather than the object initializer, so the code goes through the
        // entity's own setter method.
        newEntity.SetLevelCode(levelCode);
        var addEntity = await _storeRoomAreaRepository.InsertAsync(newEntity);
        var addDto = ObjectMapper.Map<StoreRoomArea, StoreAreaDto>(addEntity);
        //这里再重新赋值为用户输入的上级编号返回给界面
        addDto.ParentLevelCode = addDto.LevelCode.Substring(0,addDto.LevelCode.Length-3);
        return addDto;
    }

    public async Task<StoreAreaDto> UpdateAsync(UpdateStoreAreaDto input)
    {
        StoreRoomArea entity = await _storeRoomAreaRepository.GetAsync(input.Id);

        // The duplicate check excludes the entity itself, so saving an area with its unchanged
        // code passes.
        var findArea = await _storeRoomAreaRepository.FindAsync(x => x.AreaCode == input.AreaCode && x.RoomId==entity.RoomId);
        if (findArea != null && findArea.Id != entity.Id)
        {
            throw new UserFriendlyException("库位编码不能重复");
        }

        // Only the name and area code change; the level code and room stay as they were, so the
        // tree position is untouched.
        entity.AreaName = input.AreaName;
        entity.AreaCode = input.AreaCode;
        entity = await _storeRoomAreaRepository.UpdateAsync(entity);
        var updateDto = ObjectMapper.Map<StoreRoomArea, StoreAreaDto>(entity);

        // 这里再重新赋值为用户输入的上级编号返回给界面
        updateDto.ParentLevelCode = updateDto.LevelCode.Substring(0, updateDto.LevelCode.Length - 3);
        return updateDto;
    }

    public async Task DeleteAsync(Guid id)
    {
        StoreRoomArea entity = await _storeRoomAreaRepository.GetAsync(id);

        // The prefix test with inequality matches descendants at any depth, not only direct
        // children, so a whole subtree must be removed bottom-up.
        if ((await _storeRoomAreaRepository.GetQueryableAsync()).Any(a => a.RoomId == entity.RoomId && a.LevelCode.StartsWith(entity.LevelCode) && a.LevelCode != entity.LevelCode))
        {
            throw new UserFriendlyException(L["该区域包含子区域，请先删除子区域！"]);
        }

        var skuQueryable = await _productSkuRepository.GetQueryableAsync();
        // SKUs reference the area by its id through ShelfId, so any SKU placed on this area blocks
        // deletion.
        var isInUse = skuQueryable.Any(k => k.ShelfId == id);
        if (isInUse)
        {
            throw new UserFriendlyException(L["该区域包含有库存的产品禁止删除！"]);
        }
        await _storeRoomAreaRepository.DeleteAsync(id);
    }


    public async Task<List<StoreAreaDto>> GetListAsync(QueryStoreAreaDto param)
    {
        var query = await _storeRoomAreaRepository.WithDetailsAsync();
        // With a parent code, the length test excludes the parent itself but keeps all deeper
        // descendants, not just the direct children.
        query = query.WhereIf(param.RoomId.HasValue,a=>a.RoomId == param.RoomId)
            .WhereIf(!param.ParentLevelCode.IsNullOrWhiteSpace(), c => c.LevelCode.Length > param.ParentLevelCode.Length
                     && c.LevelCode.StartsWith(param.ParentLevelCode))
            .OrderBy(c => c.LevelCode);

        // AsyncExecuter runs the query asynchronously against the provider behind the repository's
        // queryable.
        List<StoreRoomArea> items = await AsyncExecuter.ToListAsync(query);
        var resultDto = ObjectMapper.Map<List<StoreRoomArea>, List<StoreAreaDto>>(items);
        // The parent code is derived from each stored level code, so top-level areas receive an
        // empty string.
        resultDto.ForEach(dto=>dto.ParentLevelCode = dto.LevelCode.Substring(0, dto.LevelCode.Length - 3));
        return resultDto;
    }

    [HttpPost]
    public async Task MoveAreaAsync(MoveAreaDto input)
    {
        StoreRoomArea area = await _storeRoomAreaRepository.GetAsync(input.AreaId);
        //拖拽到最外层
        StoreRoomArea? toArea = null;       
        if (input.ToAreaId.HasValue)
        {
            toArea = await _storeRoomAreaRepository.GetAsync(input.ToAreaId.Value);
        }

        if (toArea != null && toArea.RoomId != area.RoomId)
        {
            throw new UserFriendlyException(L["移动的仓位不在同一仓库。"]);
        }

        // A target whose code starts with the moved code is the area itself or one of its
        // descendants, and moving there would form a cycle.
        if (toArea != null && toArea.LevelCode.StartsWith(area.LevelCode))
        {
            throw new UserFriendlyException(L["不能移动到自身或其子仓位下。"]);
        }
       
        //止境移动
        if (area.LevelCode.Substring(0,area.LevelCode.Length - 3) == (toArea?.LevelCode??"")){
            return;
        }

        string newParentCode = toArea?.LevelCode ?? ""; 

        // The area is appended after the largest existing child of the new parent, using the same
        // numbering as CreateAsync.
        var previousLargest = (await _storeRoomAreaRepository.GetQueryableAsync())
            .Where(c=>c.RoomId == area.RoomId)
            .Where(c => c.LevelCode.Length == newParentCode.Length + 3
              && c.LevelCode.StartsWith(newParentCode))
            .OrderByDescending(c => c.LevelCode).FirstOrDefault();

        int newNumber = 1;
        //只有一级时非上述查询。
        if (previousLargest != null)
        {
            newNumber = int.Parse(previousLargest.LevelCode.Substring(newParentCode.Length)) + 1;
        }

        //为移动点下的类别设置新的characodeId
        string newCode = newParentCode + newNumber.ToString().PadLeft(3, '0');
        //保存旧code
        string oldCode = area.LevelCode;
        //设置新code
        area.LevelCode = newCode;
        await _storeRoomAreaRepository.UpdateAsync(area);

        // 更新移动节点子节点的LevelCode
        var children = (await _storeRoomAreaRepository.GetQueryableAsync()).Where(c=>c.RoomId == area.RoomId && c.LevelCode.StartsWith(oldCode) && c.LevelCode.Length> oldCode.Length).ToList();
        children.ForEach(c =>
        {
            // Only the prefix is swapped: moving "002" to "001004" turns child "002001" into
            // "001004001", so deeper structure and sibling order are kept.
            string newChildCode = newCode + c.LevelCode.Substring(oldCode.Length);
            c.SetLevelCode(newChildCode);
        });
        await _storeRoomAreaRepository.UpdateManyAsync(children);
    }
    
    [HttpPost]
    public async Task ReOrderAreaAsync(ReOrderAreaDto input)
    {
        var areaQueryable = (await _storeRoomAreaRepository.GetQueryableAsync());

        // Ids from another room are dropped by the room filter before the parent check.
        var items =  areaQueryable.Where(c => c.RoomId == input.RoomId && input.AreaIds.Contains(c.Id)).ToList();
        //除去最后三位得到父Code
        if (items.Select(c => c.LevelCode.Substring(0, c.LevelCode.Length - 3)).Distinct().Count() > 1)
        {
            throw new UserFriendlyException(L["所选类别必须是在同一父类下的同一级。"]);
        }
        var parentCode = items.Select(c => c.LevelCode.Substring(0, c.LevelCode.Length - 3)).FirstOrDefault();

        var allSiblings = areaQueryable.Where(c => c.RoomId == input.RoomId && c.LevelCode.Length == parentCode.Length + 3
             && c.LevelCode.StartsWith(parentCode)).ToList();


       // The caller must list every sibling under that parent, because the loop renumbers from 1
       // and an omitted sibling could keep a code that is reassigned.
       if (allSiblings.Count != input.AreaIds.Count)
        {
            throw new UserFriendlyException(L["未提供同级别的所有Id。"]);
        }
        // Codes follow the order of AreaIds: ids [C, A, B] under parent "001" become "001001",
        // "001002" and "001003" for C, A and B.
        for (int i = 0; i < input.AreaIds.Count; i++)
        {
            // Each area is fetched again inside the loop, so it is read after the previous
            // iteration's updates.
            var area = (await _storeRoomAreaRepository.GetQueryableAsync()).First(c => c.Id == input.AreaIds[i]);
            string oldCode = area.LevelCode;
            string newCode = parentCode + (i + 1).ToString().PadLeft(3, '0');
            area.SetLevelCode(newCode);
            await _storeRoomAreaRepository.UpdateAsync(area);
            // 更新移动节点子节点的LevelCode
            var children = (await _storeRoomAreaRepository.GetQueryableAsync()).Where(c => c.RoomId == input.RoomId && c.LevelCode.StartsWith(oldCode) && c.LevelCode.Length > oldCode.Length).ToList();

            // Descendants of this area keep their suffix and take the area's new prefix, as in
            // MoveAreaAsync.
            children.ForEach(c =>
            {
                string newChildCode = newCode + c.LevelCode.Substring(oldCode.Length);
                c.SetLevelCode(newChildCode);
            });

            await _storeRoomAreaRepository.UpdateManyAsync(children);
        }
    }

    public async Task LinkProductCategoryAsync(StoreAreaLinkProductCategoryDto input)
    {
        var area = await _storeRoomAreaRepository.GetAsync(input.StoreAreaId);

        // An empty code list removes every linked category from the area.
        if (input.CategoryCodes.Count == 0)
        {
            area.ProductCategories.Clear();
        }
        else
        {
            //移除不在集合中的对象
            area.ProductCategories.RemoveAll(x => !input.CategoryCodes.Contains(x.CategoryCode));
            
            foreach (var code in input.CategoryCodes)
            {
                //确保编码是有效的
                var category = await _productCategoryManager.FindByCodeAsync(code);
                // Codes the category manager cannot resolve are skipped silently instead of
                // failing the whole request.
                if (category == null)
                {
                    continue;
                }
                area.AddProductCategory(code);
            }
        }

    
        // Passing true saves the change at once instead of waiting for the unit of work to finish.
        await _storeRoomAreaRepository.UpdateAsync(area, true);
    }
}
