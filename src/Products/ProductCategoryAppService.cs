/*
 * Manages a tree of product categories stored as data dictionary rows. Each row's Code is its
 * parent's Code plus a fixed-width three-digit segment, so ancestry, depth and sibling order all
 * come from string prefixes and string ordering. Creating, moving and reordering compute new
 * segments from the highest sibling code or from list position, then rewrite descendants' Code and
 * ParentCode by replacing the old prefix. Full slash-separated names are rebuilt by stripping
 * segments off a code, and ImportCategory compares those names from GetListAsync to create only
 * missing levels through CreateAsync. MoveCategoryAsync, ReOrderCategoryAsync and
 * MoveUpOrDownAsync share one lock, and MoveUpOrDownAsync hands its renumbering to
 * ReOrderCategoryAsync.
 */
using AutoMapper;
using Extension.DataManager;
using Jalrinix.SparePart.Products.Dtos;
using Jalrinix.SparePart.Products.ProductCategories;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Products
{
    /// <summary>
    /// 产品类别服务
    /// </summary>
    [Authorize]
    public class ProductCategoryAppService : SparePartAppService, IProductCategoryAppService
    {
        /// <summary>
        /// Width of one level segment in a category Code: a code such as 001002003 is three levels
        /// deep, and its parent's code is its first 6 characters.
        /// </summary>
        private const int _levelCodeLength = 3;
        private readonly IRepository<DataDictionary, Guid> _categoryRepository;
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        private readonly IRepository<StoreFormItemEntity, long> _storeFormItemEntityRepository;
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="categoryRepository"></param>
        public ProductCategoryAppService(
            IRepository<DataDictionary, Guid> categoryRepository,
            IRepository<StoreProductEntity, Guid> productRepository,
            IRepository<StoreFormItemEntity, long> storeFormItemEntityRepository,
            IRepository<StoreRoom, Guid> storeRoomRepository,
            IRepository<StoreRoomArea, Guid> storeRoomAreaRepository)
        {
            _categoryRepository = categoryRepository;
            _productRepository = productRepository;
            _storeFormItemEntityRepository = storeFormItemEntityRepository;
            _storeRoomRepository = storeRoomRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
        }

        /// <summary>
        /// 获取类别名称
        /// </summary>
        /// <param name="categoryId"></param>
        /// <param name="isContainParent"></param>
        /// <returns></returns>
        public async Task<string> GetCategoryNameByIdAsync(Guid categoryId, bool isContainParent = false)
        {
            var category = await _categoryRepository.GetAsync(categoryId);
            if (category == null)
            {
                return null;
            }
            if (!isContainParent)
            {
                return category.Name;
            }
            // Walks up by dropping one 3-character segment per step and prepending each ancestor's
            // name. For code 001002003 named C, it looks up 001002 (B) and then 001 (A), giving
            // A/B/C. A missing ancestor adds only a slash, because a null name concatenates as
            // empty.
            var currCode = category.Code;
            string categoryName = category.Name;
            while (currCode?.Length > _levelCodeLength)//从父类自上向下依次拼接父类名称
            {
                currCode = currCode.Substring(0, currCode.Length - _levelCodeLength);
                var parent = await _categoryRepository.FirstOrDefaultAsync(c => c.Code == currCode);
                categoryName = parent?.Name + "/" + categoryName;
            }
            return categoryName;
        }
        
        /// <summary>
        /// 创建类别
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<CategoryDto> CreateAsync(CreateCategoryDto input)
        {
            // A null or blank parent means a root category. Normalizing it to an empty string
            // keeps the comparisons and the prefix concatenation below in line with the empty
            // ParentCode that MoveCategoryAsync uses for the root level.
            if (input.ParentCode.IsNullOrWhiteSpace())
            {
                input.ParentCode = "";
            }
            if (input.ParentCode!="" && !(await _categoryRepository.GetQueryableAsync()).Any(c => c.Code == input.ParentCode))
            {
                throw new UserFriendlyException($"父级{input.ParentCode}不存在！", null, null, null, LogLevel.Warning);
            }

            //获取当前层级最大的Code
            var lastCategory = (await _categoryRepository.GetQueryableAsync()).Where(c => c.ParentCode == input.ParentCode).OrderByDescending(c => c.Code).FirstOrDefault();
            // Because codes are zero-padded to a fixed width, descending string order picks the
            // numerically largest sibling. Its last segment plus one becomes the new segment.
            // Example: under parent 001, the highest child 001007 gives suffix 007, so num is 8
            // and the new code is 001008. With no children, num stays 1 and the code is 001001.
            int num = 1;
            if (lastCategory!=null)
            {
                num = int.Parse(lastCategory.Code.Substring(input.ParentCode.Length)) + 1;
            }
            string newCode = input.ParentCode + num.ToString().PadLeft(_levelCodeLength, '0');
            var dataDictionary = new DataDictionary(GuidGenerator.Create())
            {
                CategoryCode = ProductCategoryManager.CategoryDictionaryCode,
                Name=input.CategoryName,
                Value=input.CategoryName,
                Code=newCode,
                ParentCode=input.ParentCode,
                Editable=true,
                IsDefault=false,
                TenantId=CurrentTenant.Id,
            };
            // Saved immediately, so a following CreateAsync call, as made by ImportCategory, finds
            // this row when it computes the next sibling number.
            var result = await _categoryRepository.InsertAsync(dataDictionary, true);
            return ObjectMapper.Map<DataDictionary, CategoryDto>(result);
        }

        /// <summary>
        /// 更新类别
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<CategoryDto> UpdateAsync(UpdateCategoryDto input)
        {
            // Only the display name and value change. Code and ParentCode stay the same, so the
            // category keeps its place in the tree and its descendants are untouched.
            var category = await _categoryRepository.GetAsync(input.Id);
            category.Name = input.CategoryName;
            category.Value = input.CategoryName;
            var result = await _categoryRepository.UpdateAsync(category);
            return ObjectMapper.Map<DataDictionary, CategoryDto>(result);
        }

        /// <summary>
        /// 删除类别（只能删除空类）
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task DeleteAsync(Guid id)
        {
            var category = await _categoryRepository.GetAsync(id);
            // Only direct children are checked, which is enough because any deeper descendant
            // implies a direct child. Products are checked against this category's Id alone.
            if ((await _categoryRepository.GetQueryableAsync()).Any(c => c.ParentCode == category.Code))
            {
                throw new UserFriendlyException($"删除失败：请先删除所有子类别！", null, null, null, LogLevel.Warning);
            }
            if ((await _productRepository.GetQueryableAsync()).Any(p => p.CategoryId == id))
            {
                throw new UserFriendlyException($"删除失败：该类别包含产品！", null, null, null, LogLevel.Warning);
            }
            await _categoryRepository.DeleteAsync(id);
        }

        /// <summary>
        /// 获取类别列表
        /// </summary>
        /// <param name="parentCode"></param>
        /// <returns></returns>
        public async Task<List<CategoryDto>> GetListAsync(string parentCode = "")
        {

            // Loads every category into memory once, so the filter and the ancestor-name lookups
            // below run without further queries.
            var allCategoryList = await _categoryRepository.ToListAsync();
            // Keeps rows whose ParentCode starts with parentCode, which is every descendant of
            // that code at any depth; a blank parentCode returns all categories. Ordering by Code
            // lists each parent before its subtree.
            var iQueryable = allCategoryList.AsQueryable().WhereIf(!parentCode.IsNullOrWhiteSpace(), c => c.ParentCode.StartsWith(parentCode)).OrderBy(c => c.Code);

            var entityList = await AsyncExecuter.ToListAsync(iQueryable);
            var result = ObjectMapper.Map<List<DataDictionary>, List<CategoryDto>>(entityList);
            // Builds CategoryFullName the same way GetCategoryNameByIdAsync does, but resolves
            // ancestors from the in-memory list. Starting from the mapped CategoryCode, a code
            // like 001002 yields ParentName/OwnName.
            result.ForEach(c => { 
                var currCode = c.CategoryCode;
                string categoryName = c.CategoryName;
                while (currCode?.Length > _levelCodeLength)//从父类自上向下依次拼接父类名称
                {
                    currCode = currCode.Substring(0, currCode.Length - _levelCodeLength);
                    var parent = allCategoryList.FirstOrDefault(a => a.Code == currCode);
                    categoryName = parent?.Name + "/" + categoryName;
                }
                c.CategoryFullName = categoryName;
            });

            return result;
        }

        /// <summary>
        /// 【控制器方法】移动类别
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task MoveCategoryAsync(MoveCategoryDto input)
        {
            // Locking on the interned string literal makes this method, ReOrderCategoryAsync and
            // MoveUpOrDownAsync share one process-wide lock. Because await is not allowed inside a
            // lock block, repository calls block on Result and Wait, so the method runs
            // synchronously.
            lock ("ProductCategory")
            {
                var category = _categoryRepository.GetAsync(input.CategoryId).Result;
                DataDictionary toCategory = null;
                if (input.ToCategoryId.HasValue)
                {
                    toCategory = _categoryRepository.GetAsync(input.ToCategoryId.Value).Result;
                }
                //如果没有移动位置，那就直接返回
                if (category.ParentCode == (toCategory?.Code ?? ""))
                {
                    return ;
                }

               
                // A null target means moving to the root level, whose ParentCode is empty. An
                // empty target never starts with a non-empty code, so root moves always pass the
                // guard below.
                string newParentCode = toCategory?.Code ?? "";
                // A category cannot go under itself or under one of its own descendants.
                if (newParentCode.StartsWith(category.Code))
                {
                    throw new UserFriendlyException(L["不能将类别移动到其自身或其子类别下。"], null, null, null, LogLevel.Warning);
                }
                //获取当前层级最大的Code
                var lastCategory = _categoryRepository.GetQueryableAsync().Result.Where(c => c.ParentCode == newParentCode).OrderByDescending(c => c.Code).FirstOrDefault();
                // The moved category is appended after the target's current last child, using the
                // same max-plus-one numbering as CreateAsync.
                int num = 1;
                if (lastCategory != null)
                {
                    num = int.Parse(lastCategory.Code.Substring(newParentCode.Length)) + 1;
                }
                string newCode = newParentCode + num.ToString().PadLeft(_levelCodeLength, '0');
                //移动
                string oldCode = category.Code;
                category.Code = newCode;
                category.ParentCode = newParentCode;
                // The moved row is saved at once. Descendants are then found by the old code
                // prefix, and Length > oldCode.Length keeps a row whose code equals oldCode
                // exactly out of the list.
                _categoryRepository.UpdateAsync(category, true).Wait();

                //如果该类别下还有子类别，就依次修改
                var childCategoryList = _categoryRepository.GetQueryableAsync().Result.Where(c => c.Code.StartsWith(oldCode) && c.Code.Length > oldCode.Length).ToList();
                // Each descendant keeps the tail after the old prefix. Moving 002003 to new code
                // 005005 turns child 002003001 into 005005001 and that child's ParentCode from
                // 002003 into 005005.
                childCategoryList.ForEach(c => {
                    c.Code = newCode + c.Code.Substring(oldCode.Length);
                    c.ParentCode = newCode + c.ParentCode.Substring(oldCode.Length);
                });
                _categoryRepository.UpdateManyAsync(childCategoryList, true).Wait();
            }
        }

        /// <summary>
        /// 【控制器方法】批量调换类别顺序
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task ReOrderCategoryAsync(ReOrderCategoryDto input)
        {
            lock ("ProductCategory")
            {
                // All selected ids must share one ParentCode; otherwise the request is rejected
                // before anything changes.
                var categoryList = _categoryRepository.GetQueryableAsync().Result.Where(c => input.CategoryIds.Contains(c.Id)).ToList();
                if (categoryList.Select(c => c.ParentCode).Distinct().Count() > 1)
                {
                    throw  new UserFriendlyException(L["所选类别必须是在同一父类下的同一级。"],null,null,null, LogLevel.Warning);
                }

                string parentCode = categoryList.Select(c=>c.ParentCode).FirstOrDefault();
                var allCategoryList = _categoryRepository.GetQueryableAsync().Result.Where(c => c.ParentCode == parentCode).ToList();
                // Matching the sibling count to the number of ids forces the caller to send the
                // complete sibling set, so every sibling gets a fresh position. An id that is not
                // among the siblings makes First below throw.
                if (allCategoryList.Count != input.CategoryIds.Count)
                {
                    throw new UserFriendlyException(L["未提供同级别的所有Id。"], null, null, null, LogLevel.Warning);
                }
                for (int i = 0; i < input.CategoryIds.Count; i++)
                {
                    var category = allCategoryList.First(c => c.Id == input.CategoryIds[i]);
                    //原Code
                    string oldCode = category.Code;
                    //新Code
                    string newCode = parentCode + (i + 1).ToString().PadLeft(_levelCodeLength, '0');
                    // Codes are reassigned purely by list position. For siblings under 001 sent as
                    // [B, A], B becomes 001001 and A becomes 001002, whatever codes they held
                    // before.
                    category.Code = newCode;
                    // Nothing is saved before the unit of work ends, so the prefix query below
                    // still sees the stored old codes: a later sibling that takes an earlier
                    // sibling's old code does not pick up that sibling's moved subtree.
                    _categoryRepository.UpdateAsync(category).Wait();
                    //下级的Code也要一并修改
                    var childCategoryList = _categoryRepository.GetQueryableAsync().Result.Where(c => c.Code.StartsWith(oldCode) && c.Code.Length > oldCode.Length).ToList();
                    // Descendants take the new prefix as in MoveCategoryAsync, keeping everything
                    // after the old code.
                    childCategoryList.ForEach(c => {
                        c.Code = newCode + c.Code.Substring(oldCode.Length);
                        c.ParentCode = newCode + c.ParentCode.Substring(oldCode.Length);
                    });
                    _categoryRepository.UpdateManyAsync(childCategoryList).Wait();
                }
            }
        }

        /// <summary>
        /// 类别排序
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task MoveUpOrDownAsync(MoveUpOrDownDto input)
        {
            // The final call to ReOrderCategoryAsync takes the same lock again on this thread,
            // which the Monitor-based lock statement allows because the lock is re-entrant.
            lock ("ProductCategory")
            {
                // The complete sibling list, including this category, is rearranged and then
                // passed to ReOrderCategoryAsync. Sending every sibling id meets that method's
                // requirement that the whole sibling set be supplied.
                var category = _categoryRepository.GetAsync(input.CategoryId).Result;
                //需要移动的类别以及同级其他类别，同时按照先后顺序排好序的列表
                var categoryList = _categoryRepository.GetQueryableAsync().Result.Where(c => c.ParentCode == category.ParentCode).OrderBy(c => c.Code).ToList();
                //获取需要移动的类别在所有同级类别列表中的索引号
                int index = categoryList.FindIndex(c => c.Id == category.Id);
                //先从列表中移除，然后再根据移动方向将这个类别插入到相应位置
                categoryList.RemoveAt(index);

                if (input.MoveType == MoveTypeEnum.MoveUp)
                {
                    int insertIndex = index - 1;//向前移动1位
                    // Clamping keeps the first item in place: index 0 minus 1 becomes 0 again.
                    insertIndex = insertIndex < 0 ? 0 : insertIndex;
                    categoryList.Insert(insertIndex, category);
                }
                else if (input.MoveType == MoveTypeEnum.MoveDown)
                {
                    int insertIndex = index + 1; //向后移动1位
                    // After removal the list holds one fewer item. For the last of 3 siblings,
                    // index 2 plus 1 gives 3, which is clamped to Count 2, so the item stays last.
                    insertIndex = insertIndex > categoryList.Count ? categoryList.Count : insertIndex;
                    categoryList.Insert(insertIndex, category);
                }
                else if (input.MoveType == MoveTypeEnum.MoveToFisrt)
                {
                    int insertIndex = 0;//置顶
                    categoryList.Insert(insertIndex, category);
                }
                else if (input.MoveType == MoveTypeEnum.MoveToLast)
                {
                    int insertIndex = categoryList.Count;//末尾
                    categoryList.Insert(insertIndex, category);
                }
                else
                {
                    // An unknown move type throws before any renumbering happens.
                    throw new UserFriendlyException(L["未知的移动方式！"],null,null,null, LogLevel.Warning);
                }

                //移动后的ID列表
                var resortInput = new ReOrderCategoryDto()
                {
                    CategoryIds = categoryList.Select(c => c.Id).ToList(),
                };
                //执行类别的重新排序
                ReOrderCategoryAsync(resortInput).Wait();
            }
        }

        /// <summary>
        /// 导入类别
        /// </summary>
        /// <param name="categoryFullNames"></param>
        /// <returns></returns>
        public async Task ImportCategory(List<string> categoryFullNames)
        {
            //去掉文件名空格，并且重复的值
            categoryFullNames = categoryFullNames
                                .Where(c=>!string.IsNullOrWhiteSpace(c))
                                .Select(c => {
                                    // Each line is split on slash, backslash or colon, blank parts
                                    // are dropped and the rest trimmed, then rejoined with
                                    // slashes, so " A \ B:C " becomes A/B/C. Distinct then removes
                                    // lines that normalize to the same path.
                                    var levelNames = c.Split(new char[] { '/', '\\', ':' }, StringSplitOptions.RemoveEmptyEntries)
                                                     .Where(d => !string.IsNullOrWhiteSpace(d))
                                                     .Select(f => f.Trim()).ToList();
                                    return string.Join('/', levelNames);
                                })
                                .Distinct().ToList();

            //获取目前已存在的所有类别
            var allExistCategoryList = await GetListAsync("");
            //根据文件读取的类别一层层添加到类别表中
            foreach (var fullName in categoryFullNames)
            {
                var nameList = fullName.Split('/');
                // Each prefix of a path is one level. For A/B/C the loop checks A, then A/B, then
                // A/B/C against the full names built by GetListAsync, and it creates only the
                // levels that are missing.
                for (int i = 1; i <= nameList.Length; i++)
                {
                    var currentFullName = string.Join('/', nameList.Take(i));
                    //如果当前名称的类别 不存在 则添加类别
                    if (!allExistCategoryList.Any(c => c.CategoryFullName == currentFullName))
                    {
                        //查找出父类
                        CategoryDto parent = null;
                        // A parent is looked up only below the first level. Because levels are
                        // processed top-down, the parent is either an existing category or one
                        // created in an earlier iteration.
                        if (i > 1)
                        {
                            var parentFullName = string.Join('/', nameList.Take(i-1));
                            parent = allExistCategoryList.FirstOrDefault(c => c.CategoryFullName == parentFullName);
                        }

                        //创建类别DTO
                        var createInput = new CreateCategoryDto()
                        {
                            CategoryName = nameList[i-1],
                            ParentCode = parent?.CategoryCode,
                        };
                        //执行创建类别
                        var categoryDto = await CreateAsync(createInput);
                        await CurrentUnitOfWork.SaveChangesAsync();
                        //添加到已存在的类别表中，以便确认下层级是否存在
                        categoryDto.CategoryFullName = currentFullName;
                        // Recording the new category with its full name lets deeper levels find it
                        // as their parent, and stops later paths that share this prefix from
                        // creating it again.
                        allExistCategoryList.Add(categoryDto);
                    }
                }
            }
        }

        /// <summary>
        /// 获取所有出入库使用过的产品类型
        /// </summary>
        /// <returns></returns>
        public async Task<ListResultDto<CategoriesInStoreDto>> GetCategoriesInStoreAsync(string roomCode)
        {
            var result = new List<CategoriesInStoreDto>();
            var room = await _storeRoomRepository.FirstOrDefaultAsync(x => x.RoomCode == roomCode);
            // An unknown room code is reported to the user as a warning instead of returning an
            // empty list.
            if (room == null)
            {
                throw new UserFriendlyException($"库房编码{roomCode}不存在",
                                                        null,
                                                        null,
                                                        null,
                                                        LogLevel.Warning);
            }
            //获取所有库位id
            var areas=await _storeRoomAreaRepository.GetListAsync(x => x.RoomId == room.Id);
            // Each storage area is handled separately, and its categories are tagged with that
            // area's code. A category used in several areas therefore appears once per area.
            foreach (var area in areas)
            {
                //库位在单据中还出现过至少一次,，那么对应的所有产品
                var query = await _storeFormItemEntityRepository.GetQueryableAsync();
                query = query.Where(x=>x.RoomId ==room.Id);
                // Form items are narrowed to this room and to rows whose ShelfId equals the area's
                // Id. That Id is what links an item to the area.
                query = query.Where(x => x.ShelfId != null && x.ShelfId == area.Id);
                var items = await AsyncExecuter.ToListAsync(query);
                // Product ids from those items drive a lookup of the products and then of their
                // categories. An area with no items adds nothing to the result.
                var products = await _productRepository.GetListAsync(x => items.Select(x1 => x1.ProductId).Contains(x.Id));
                //产品所属的类别列表,直接返回类别Code和类别Name
                var categoriesDtos = (await _categoryRepository.GetListAsync(x => products.Select(p => p.CategoryId).Contains(x.Id)))
                .Select(x => new CategoriesInStoreDto
                {
                    CategoryCode = x.Code,
                    CategoryName = x.Name,
                    RoomCode = roomCode,
                    RoomAreaCode = area.AreaCode,
                });
                result.AddRange(categoriesDtos);
            }
            return new ListResultDto<CategoriesInStoreDto>(result);
        }
    }
}
