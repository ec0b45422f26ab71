/*
 * Handles spare-part products: creating and editing them, with their factory, supplier, unit, tags
 * and per-room warning settings; deleting them once no stock remains; and querying them, from
 * paged filtered lists to per-room stock totals. Create and update run the same steps: look up or
 * create the named factory and supplier, add a missing unit, copy the fields, apply tags, save,
 * then sync the warning settings. A bulk import takes flat stock rows and makes sure factories,
 * suppliers and categories exist. It then inserts or updates products, writes per-shelf SKU
 * quantities and refreshes store-room warnings. GetProductStocksAsync exports rows of that same
 * shape for one room, and CodeMarkAsync publishes label events on the distributed event bus.
 */
using Jalrinix.SparePart.Factories;
using Jalrinix.SparePart.InStoreAndOutStores;
using Jalrinix.SparePart.Products.Dtos;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.ProductWarnings;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.Products.CodeProvider;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.SparePart.Suppliers;
using Jalrinix.SparePart.Tags;
using Jalrinix.SparePart.Units;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Uow;
using Extension.DataManager;
using System.Net.Http.Headers;
using System.IO;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Linq;

namespace Jalrinix.SparePart.Products
{
    /// <summary>
    /// The attribute sits on the class, so every exposed method needs an authenticated caller
    /// unless a member overrides it.
    /// </summary>
    [Authorize]
    public class ProductAppService : ApplicationService, IProductAppService
    {
        /// <summary>
        /// Main product store; its queryable also feeds the filtered list methods and the duplicate
        /// checks.
        /// </summary>
        private readonly IProductRepository _productRepository;
        private readonly IRepository<FactoryEntity, Guid> _factoryRepository;

        /// <summary>
        /// Injected for calls to an outside warehouse system; in the code here it only creates a
        /// client.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// Generates a product code from the mapped entity when the caller leaves the code blank on
        /// create.
        /// </summary>
        private readonly IProductCodeProvider _productCodeProvider;

        /// <summary>
        /// Resolves a category Id to the display name stored on the product, for both create and
        /// update.
        /// </summary>
        private IProductCategoryAppService _productCategoryAppService;

        private readonly ITagRepository _tagRepository;
        
        /// <summary>
        /// Finds a tag by name or creates it, so callers can pass plain tag names rather than Ids.
        /// </summary>
        private ITagManager _tagManager;
        /// <summary>
        /// Factory and supplier managers return an existing entity by name or create one, letting
        /// free-text names become linked Ids.
        /// </summary>
        private readonly IFactoryManager _factoryManager;

        private readonly ISupplierManager _supplierManager;
        /// <summary>
        /// SKU rows hold per-room, per-shelf quantities; summed, they give stock totals and they
        /// are the target of the bulk import.
        /// </summary>
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;
        /// <summary>
        /// Categories are DataDictionary rows whose Code strings nest by prefix; GetListAsync uses
        /// this to find sub-categories.
        /// </summary>
        private readonly IRepository<DataDictionary, Guid> _categoryRepository;
        private readonly IRepository<Supplier, Guid> _supplierRepository;

        /// <summary>
        /// Units of measure are stored by name; create and update add any unit name not already
        /// present.
        /// </summary>
        private readonly IRepository<ProductUnitList, Guid> _productUnitRepository;

        /// <summary>
        /// Warning rows carry a CurrentNum per product, and DeleteAsync checks it to refuse
        /// deleting products that still have stock.
        /// </summary>
        private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;

        /// <summary>
        /// Keeps per-room min/max limits for a product; CreateOrUpdateWarningSettings drives it
        /// from the request.
        /// </summary>
        private readonly IProductWarningSettingManager _productWarningSettingManager;

        /// <summary>
        /// Used only by CodeMarkAsync to publish label-printing events.
        /// </summary>
        private readonly IDistributedEventBus _distributedEventBus;

        /// <summary>
        /// Store rooms and their areas (shelves) are looked up by name during the bulk import and
        /// must already exist.
        /// </summary>
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;

        private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;

        /// <summary>
        /// All collaborators come from dependency injection; the constructor only stores them.
        /// </summary>
        public ProductAppService(
            IRepository<ProductSku,Guid> productSkuRepository,
            IRepository<DataDictionary, Guid> categoryRepository,
            IProductRepository productRepository,
            IRepository<FactoryEntity, Guid> factoryRepository,
            IRepository<Supplier, Guid> supplierRepository,
            IRepository<ProductUnitList, Guid> productUnitRepository,
            IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository,
            IProductCategoryAppService productCategoryAppService, IHttpClientFactory httpClientFactory,IProductCodeProvider productCodeProvider,
            ITagRepository tagRepository,
            ITagManager tagManager,
            IFactoryManager factoryManager,
            ISupplierManager supplierManager,
            IProductWarningSettingManager productWarningSettingManager,
            IRepository<StoreRoom, Guid> storeRoomRepository,
            IRepository<StoreRoomArea, Guid> storeRoomAreaRepository,
            IDistributedEventBus distributedEventBus)

        {
            _productSkuRepository = productSkuRepository;
            _categoryRepository = categoryRepository;
            _productCodeProvider = productCodeProvider;
            _productRepository = productRepository;
            _factoryRepository = factoryRepository;
            _supplierRepository = supplierRepository;
            _productUnitRepository = productUnitRepository;
            _storeRoomWarningRepository = storeRoomWarningRepository;
            _productCategoryAppService = productCategoryAppService;
            _httpClientFactory = httpClientFactory;
            _tagRepository = tagRepository;
            _tagManager = tagManager;
            _factoryManager = factoryManager;
            _supplierManager = supplierManager;
            _productWarningSettingManager = productWarningSettingManager;
            _storeRoomRepository = storeRoomRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
            _distributedEventBus = distributedEventBus;
        }

        /// <summary>
        /// Runs in one unit of work, so the factory, supplier, unit, tags, product and warning
        /// settings saved here commit or roll back together.
        /// </summary>
        [UnitOfWork]
        public async Task<ProductDto> CreateAsync(CreateProductDto input)
        {
            // Guid.Empty means no category was chosen; the check runs before any entity is
            // created, so a rejected request leaves nothing behind.
            if (input.CategoryId == Guid.Empty)
            {
                throw new UserFriendlyException("请选择分类！");
            }
            // Uniqueness is checked on the name plus specification pair only, so the same name
            // with a different specification is allowed.
            var exists = (await _productRepository.GetQueryableAsync()).Any(p => p.ProductName == input.ProductName && p.SpecificationName == input.SpecificationName);
            if (exists)
            {
                throw new UserFriendlyException("已存在相同规格的产品:" + input.ProductName + "_" + input.SpecificationName + "！");
            }

            // Factory and supplier stay null when their names are blank, so the product's foreign
            // Id and name fields end up null too.
            FactoryEntity factory = null;
            if (!input.FactoryName.IsNullOrWhiteSpace())
            {
                factory = await _factoryManager.CreateIfNotContainsAsync(input.FactoryName);
            }

            Supplier supplier = null;
            if (!input.SupplierName.IsNullOrWhiteSpace())
            {
                supplier = await _supplierManager.CreateIfNotContainsAsync(input.SupplierName);
            }

            // The unit is only recorded in the unit list here; the product's own Unit field comes
            // from the mapping below.
            if (!input.Unit.IsNullOrWhiteSpace())
            {
                var unit = await _productUnitRepository.FirstOrDefaultAsync(u => u.UnitName == input.Unit);
                if (unit == null)
                {
                    unit = new ProductUnitList(GuidGenerator.Create(), CurrentTenant.Id, input.Unit);
                    await _productUnitRepository.InsertAsync(unit);
                }
            }

            // The entity must be fully filled (tenant, category name, factory, supplier) before
            // the code provider sees it, since NextAsync receives it.
            var data = ObjectMapper.Map<CreateProductDto, StoreProductEntity>(input);
            data.TenantId = CurrentTenant.Id;
            data.CategoryName = await _productCategoryAppService.GetCategoryNameByIdAsync(input.CategoryId);
            data.FactoryId = factory?.Id;
            data.FactoryName = factory?.FactoryName;
            data.SupplierId = supplier?.Id;
            data.SupplierName = supplier?.SupplierName;

            // A code given by the caller is kept as is; a blank one is generated and also written
            // back into the input.
            if (input.ProductCode.IsNullOrWhiteSpace())
            {
                input.ProductCode = await _productCodeProvider.NextAsync(data);
            }
            data.SetProductCode(input.ProductCode);
            // Tags are attached before insert so they are saved with the product in the same
            // insert.
            await SetTag(input, data);

            var entity = await _productRepository.InsertAsync(data);

            // Warning settings go last because they are keyed by the product Id, which exists only
            // once the entity is built.
            await CreateOrUpdateWarningSettings(input, data);

            return ObjectMapper.Map<StoreProductEntity, ProductDto>(entity);
        }

        /// <summary>
        /// Each name in input.Tags becomes a tag Id on the product; FindOrCreateAsync creates a tag
        /// the first time a name is seen.
        /// </summary>
        private async Task SetTag(CreateProductDto input, StoreProductEntity data)

        {
            foreach (var t in input.Tags)
            {
                var tag = await _tagManager.FindOrCreateAsync(t);
                data.AddTag(tag.Id);
            }
        }

        /// <summary>
        /// Unlike create, there is no category or duplicate check, and the product is loaded by
        /// input.Id; GetAsync throws if no product matches.
        /// </summary>
        public async Task<ProductDto> UpdateAsync(CreateProductDto input)
        {
            // A blank factory or supplier name clears the existing link, because the nulls below
            // overwrite the stored values.
            FactoryEntity factory = null;
            if (!input.FactoryName.IsNullOrWhiteSpace())
            {
                factory = await _factoryManager.CreateIfNotContainsAsync(input.FactoryName);
            }
            Supplier supplier = null;
            if (!input.SupplierName.IsNullOrWhiteSpace())
            {
               supplier = await _supplierManager.CreateIfNotContainsAsync(input.SupplierName);
            }

            if (!input.Unit.IsNullOrWhiteSpace())
            {
                var unit = await _productUnitRepository.FirstOrDefaultAsync(u => u.UnitName == input.Unit);
                if (unit == null)
                {
                    unit = new ProductUnitList(GuidGenerator.Create(), CurrentTenant.Id, input.Unit);
                    await _productUnitRepository.InsertAsync(unit);
                }
            }

            // Every editable field is overwritten from the input, so fields the caller leaves
            // empty become empty on the product.
            var editData = await _productRepository.GetAsync(m => m.Id == input.Id);

            editData.ProductName = input.ProductName;
            editData.SpecificationName = input.SpecificationName;
            editData.Remark = input.Remark; editData.ProductImages = input.ProductImages;
            editData.CategoryId = input.CategoryId;
            editData.CategoryName = await _productCategoryAppService.GetCategoryNameByIdAsync(input.CategoryId);
            editData.FactoryId = factory?.Id;
            editData.FactoryName = factory?.FactoryName;
            editData.SupplierId = supplier?.Id;
            editData.SupplierName = supplier?.SupplierName;
            editData.Unit = input.Unit;
            editData.Warranty = input.Warranty;
            editData.WarrantyType = input.WarrantyType;
            // Product-level min and max limits are reset to zero; limits live in the per-room
            // warning settings applied after the update.
            editData.MinLimit = 0;
            editData.MaxLimit = 0;
            editData.MaintenancePeriod = input.MaintenancePeriod;
            editData.Price = input.Price;
            editData.SingleLimit = input.SingleLimit;
            editData.IsNeedScan = input.IsNeedScan;

            // Tags are synced only when the input carries some: names missing from the input are
            // removed and new names added. An empty or null tag list leaves the current tags
            // untouched.
            var removedTags = new List<Guid>();
            if (!input.Tags.IsNullOrEmpty())
            {
                // Removed tags are worked out before SetTag runs, so tags just added by name are
                // never in this list.
                removedTags = editData.Tags.Where(x => !input.Tags.Contains(x.Tag.Name)).Select(x => x.TagId).ToList();

                await SetTag(input, editData);
            }

            foreach (var tag in removedTags)
            {
                editData.RemoveTag(tag);
            }

            // Warning settings are synced after the product update, using the same input.
            var entity = await _productRepository.UpdateAsync(editData);

            await CreateOrUpdateWarningSettings(input, editData);
            return ObjectMapper.Map<StoreProductEntity, ProductDto>(entity);
        }

        /// <summary>
        /// Deletes stored settings whose RoomId is absent from the input's room Ids, then creates
        /// or updates one setting per input entry. For example, stored rooms {R1, R2} and input
        /// rooms {R2, R3} delete R1, update R2 and create R3.
        /// </summary>
        private async Task CreateOrUpdateWarningSettings(CreateProductDto input, StoreProductEntity editData)
        {
            if (!editData.WarningSettings.IsNullOrEmpty())
            {
                // Input entries without a RoomId are left out of the keep-set, so a stored setting
                // is kept only if some input entry names its room.
                var removedSettings = editData.WarningSettings.Where(x => !input.WarningSettings.Where(w => w.RoomId.HasValue)
                .Select(w => w.RoomId).Contains(x.RoomId));
                foreach (var setting in removedSettings)
                {
                    await _productWarningSettingManager.DeleteAsync(editData.Id, setting.RoomId);
                }
            }

            // Every input entry is passed on, including ones without a RoomId; the manager decides
            // how a null room is stored.
            if (!input.WarningSettings.IsNullOrEmpty())
            {
                foreach (var warningSetting in input.WarningSettings)
                {
                    await _productWarningSettingManager.CreateOrUpdateAsync(editData.Id, warningSetting.MaxLimit,
                        warningSetting.MinLimit, warningSetting.RoomId);
                }
            }
        }

        /// <summary>
        /// Refuses deletion while any warning row for the product shows a positive CurrentNum, and
        /// returns a fixed message on success.
        /// </summary>
        public async Task<string> DeleteAsync(Guid id)

        {
            var queryWarning = await _storeRoomWarningRepository.GetQueryableAsync();
            if (queryWarning.Any(w => w.ProductId == id && w.CurrentNum > 0))
            {
                // A plain Exception rather than UserFriendlyException is thrown here, so the
                // message is not marked as user-facing the way the other errors in this class are.
                throw new Exception("删除产品失败：该产品仍有库存！");
            }

            await _productRepository.DeleteAsync(id);
            return "删除成功！";
        }

        /// <summary>
        /// Builds one filtered query, counts it before paging, then pages and maps it. The count is
        /// the total across all pages, not the page size.
        /// </summary>
        public async Task<PagedResultDto<ProductDto>> GetListAsync(QueryProductRequestDto param)
        {
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                // Sorting is a dynamic string applied through OrderBy below; the default puts
                // newest products first.
                param.Sorting = "CreationTime DESC";
            }
            List<Guid> cateIds = null;
            if (!param.CategoryIds.IsNullOrWhiteSpace())
            {
                // CategoryIds is a comma-separated list; Guid.Parse throws on any malformed entry,
                // while empty segments are skipped.
                cateIds = param.CategoryIds.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
            }
           
            //查出子分类的Ids
            if (!cateIds.IsNullOrEmpty())
            {
                // Expands each chosen category to its descendants by code prefix. Code "01" also
                // pulls in "0101" and "010203". Unknown Ids stay in the list but add nothing.
                var withSubCategoryIds = cateIds.ToList();
                foreach (var categoryId in cateIds)
                {
                    var category = await _categoryRepository.FindAsync(categoryId);
                    if (null != category)
                    {
                        var allCategory = await _categoryRepository.GetListAsync(x =>
                            x.Code.StartsWith(category.Code));
                        foreach (var id in allCategory.Select(x => x.Id))
                        {
                            withSubCategoryIds.AddIfNotContains(id);
                        }
                    }
                }
                cateIds = withSubCategoryIds;
            }
            var query = await _productRepository.GetQueryableAsync();
           
            // IncludeDetails loads related data such as tags for the mapping. Each WhereIf adds
            // its filter only when its condition holds, and all added filters must match together.
            query = query.IncludeDetails()
                .WhereIf(!param.Keyword.IsNullOrWhiteSpace(),
                    f => f.ProductName.Contains(param.Keyword) || f.ProductCode.Contains(param.Keyword) || f.SpecificationName.Contains(param.Keyword))
                .WhereIf(param.CategoryId.HasValue, f => f.CategoryId == param.CategoryId)
                .WhereIf(param.FactoryId.HasValue, f => f.FactoryId == param.FactoryId)
                .WhereIf(param.SupplierId.HasValue, f => f.SupplierId == param.SupplierId)
                .WhereIf(cateIds?.Count>0, f => cateIds.Contains(f.CategoryId))
                .WhereIf(param.IsNeedScan.HasValue, f => f.IsNeedScan == param.IsNeedScan.Value);

            if (!param.Tags.IsNullOrEmpty())
            {
                // Each tag adds its own Where, so a product must carry every requested tag, not
                // just one of them.
                foreach (var item in param.Tags)
                {
                    query = query.Where(x => x.Tags.Any(t => t.Tag.Name == item));
                }
            }

            var sortQuery = query.OrderBy(param.Sorting);
            var totalCount = await AsyncExecuter.CountAsync(sortQuery);
            // PageBy applies SkipCount and MaxResultCount from the request after the total has
            // been counted.
            sortQuery = sortQuery.PageBy(param);

            var entities = await AsyncExecuter.ToListAsync(sortQuery);
            var list = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(entities);
            return new PagedResultDto<ProductDto>(
                totalCount,
               list
            );
        }

        /// <summary>
        /// Exact match on the stored code; returns true as soon as any product has it.
        /// </summary>
        public async Task<bool> IsProductCodeExist(string prodcutCode)
        {
            return await _productRepository.AnyAsync(p => p.ProductCode == prodcutCode);
        }

        /// <summary>
        /// Builds a fixed first-page request of 100 items and creates an HTTP client; nothing is
        /// sent and no data is returned here.
        /// </summary>
        public async Task GetProductFromWmsAsync()
        {
            var req = new GetProductFromWmsReq()
            {
                wmsno = "wmwh1",
                ownerkey = "",
                uuid = "",
                page = 1,
                pagesize = 100
            };
            var client = _httpClientFactory.CreateClient();
        }

        /// <summary>
        /// Each non-blank field adds an exact-equality filter on the matching stored name; with all
        /// fields blank, every product is returned unpaged.
        /// </summary>
        public async Task<ListResultDto<ProductDto>> GetListProductsAsync(GetListProductDto input)
        {
            var query = await _productRepository.GetQueryableAsync();

            query = query.WhereIf(!input.Name.IsNullOrWhiteSpace(), x => x.ProductName == input.Name)
                .WhereIf(!input.Code.IsNullOrWhiteSpace(), x => x.ProductCode == input.Code)
                .WhereIf(!input.Specification.IsNullOrWhiteSpace(), x => x.SpecificationName == input.Specification)
                .WhereIf(!input.Unit.IsNullOrWhiteSpace(), x => x.Unit == input.Unit)
                .WhereIf(!input.Factory.IsNullOrWhiteSpace(), x => x.FactoryName == input.Factory)
                .WhereIf(!input.Supplier.IsNullOrWhiteSpace(), x => x.SupplierName == input.Supplier)
                .WhereIf(!input.Category.IsNullOrWhiteSpace(), x => x.CategoryName == input.Category);

            var products = await AsyncExecuter.ToListAsync(query);
            return new ListResultDto<ProductDto>(ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(products));
        }

        /// <summary>
        /// An empty or null Id list returns an empty result without querying; Ids with no match are
        /// simply absent from the result.
        /// </summary>
        public async Task<ListResultDto<ProductDto>> GetListProductsByIdsAsync(GetListProductByIdsDto input)
        {
            var query = await _productRepository.GetQueryableAsync();
            if (input.ProductIds.IsNullOrEmpty())
            {
                return new ListResultDto<ProductDto>();
            }

            query = query.Where(x => input.ProductIds.Contains(x.Id));
            var products = await AsyncExecuter.ToListAsync(query);
            return new ListResultDto<ProductDto>(ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(products));
        }

        /// <summary>
        /// Same shape as the Id lookup, but matched on product code; an empty or null code list
        /// gives an empty result.
        /// </summary>
        public async Task<ListResultDto<ProductDto>> GetListProductsByCodesAsync(GetListProductByCodesDto input)
        {
            var query = await _productRepository.GetQueryableAsync();
            if (input.ProductCodes.IsNullOrEmpty())
            {
                return new ListResultDto<ProductDto>();
            }

            query = query.Where(x => input.ProductCodes.Contains(x.ProductCode));
            var products = await AsyncExecuter.ToListAsync(query);
            return new ListResultDto<ProductDto>(ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(products));
        }

        /// <summary>
        /// Two repository calls with the same filters: one for the requested page, one for the
        /// total. Tags are passed as a single comma-joined string, so ["a","b"] becomes "a,b".
        /// </summary>
        public async Task<PagedResultDto<ProductWithStockDto>> GetListWithStockAsync(QueryListWithStockRequestDto input)
        {
            var list = await _productRepository.GetListWithStockAsync(
                input.StartDate, input.EndDate,
                input.Filter, input.RoomId, input.CategoryId,
                input.Tags.JoinAsString(","), input.SkipCount, input.MaxResultCount);
            return new PagedResultDto<ProductWithStockDto>(
                  await _productRepository.GetListWithStockCountAsync(
                              input.StartDate, input.EndDate,
                              input.Filter, input.RoomId, input.CategoryId,
                              input.Tags.JoinAsString(",")),
                  list.Select(x => ObjectMapper.Map<ProductWithStock, ProductWithStockDto>(x)).ToList()
              );
        }

        /// <summary>
        /// Not exposed as a remote endpoint; it reuses the paged stock query from offset 0 with a
        /// page size of 1000000 so all matches come back as one list.
        /// </summary>
        [RemoteService(isEnabled: false)]
        public async Task<ListResultDto<ProductWithStockDto>> GetAllListWithStockAsync(QueryListWithStockRequestDto input)
        {
            var list = await _productRepository.GetListWithStockAsync(
               input.StartDate, input.EndDate,
               input.Filter, input.RoomId, input.CategoryId,
               input.Tags.JoinAsString(","), 0, 1000000);

            return new ListResultDto<ProductWithStockDto>(
                list.Select(x => ObjectMapper.Map<ProductWithStock, ProductWithStockDto>(x)).ToList()
            );
        }

        /// <summary>
        /// 根据产品Id查找产品的总库存
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>

        public async Task<Dictionary<Guid, decimal>> GetListWithStockByIdsAsync(GetListWithStockByIdsRequestDto input)
        {
            // Sums SKU quantities per product within one room. Two SKUs of product P with Num 3
            // and 5 give P → 8. Products with no SKU in that room have no key in the dictionary.
            return (await _productSkuRepository.
                GetListAsync(x => input.ProductIds.Contains(x.ProductId) && x.RoomId == input.RoomId)).
                GroupBy(x => x.ProductId).
                ToDictionary(x => x.Key, x => x.Sum(s => s.Num));
        }

        /// <summary>
        /// Walks up the tree through ParentCode recursively, collecting each ancestor found, then
        /// orders them by Code ascending. The walk stops when a parent code has no match or the
        /// ancestor has no ParentCode.
        /// </summary>
        private List<DataDictionary> GetParents(List<DataDictionary> categories, string parentCode)
        {
            var parents = new List<DataDictionary>();
            var parentCate = GetParentCategory(categories, parentCode);
            if (parentCate != null)
            {
                parents.Add(parentCate);
                if (!parentCate.ParentCode.IsNullOrWhiteSpace())
                {
                    parents.AddRange(GetParents(categories, parentCate.ParentCode));
                }
            }

            return parents.OrderBy(x => x.Code).ToList();
        }

        private DataDictionary GetParentCategory(List<DataDictionary> categories, string parentCode)
        {
            // Returns null when no category carries the code, which ends the walk in GetParents.
            return categories.Find(x => x.Code == parentCode);
        }

        /// <summary>
        /// Rewrites each child category's Name in place to its ancestors' names and its own, joined
        /// by "/"; parent "Tools" with child "Drills" gives "Tools/Drills". Top-level categories
        /// keep their names.
        /// </summary>
        private void SetCategoryNameToFullName(List<DataDictionary> categories)
        {
            foreach (var category in categories)
            {
                if (!category.ParentCode.IsNullOrWhiteSpace())
                {
                    category.Name = GetParents(categories, category.ParentCode).Select(x => x.Name).JoinAsString("/") +
                                    "/" + category.Name;
                }
            }
        }

        /// <summary>
        /// 根据产品去更新产品的库存信息
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        [RemoteService(isEnabled: false)]
        public async Task UpdateProductStockAsync(List<UpdateProductStockDto> input)
        {
            // Runs in one unit of work but saves several times, so rows written in earlier steps
            // are visible to the later lookups in this method.
            var factories = input.Select(x => x.FactoryName).Distinct().ToList();
            var suppliers = input.Select(x => x.SupplierName).Distinct().ToList();

            // Every distinct factory and supplier name in the rows is ensured to exist before
            // products are built, so the Id lookups below can find them.
            foreach (var item in factories)
            {
                await _factoryManager.CreateIfNotContainsAsync(item);
            }

            foreach (var item in suppliers)
            {
                await _supplierManager.CreateIfNotContainsAsync(item);
            }
            // Saving here lets the category import and the later full-list reads see the factories
            // and suppliers just created.
            await CurrentUnitOfWork.SaveChangesAsync();
            var categories = input.Select(x => x.CategoryFullName).ToList();
            // Resolved lazily by its concrete type because ImportCategory is called on it, which
            // the injected interface field is not used for here.
            var categoryService = LazyServiceProvider.LazyGetRequiredService<ProductCategoryAppService>();
            await categoryService.ImportCategory(categories);
            await CurrentUnitOfWork.SaveChangesAsync();
            // The full category list is read after the import, so categories created from the
            // rows' full names are there for the match below.
            var allCategories = await categoryService.GetListAsync();

            var allFactories = await _factoryRepository.GetListAsync();
            var allSuppliers = await _supplierRepository.GetListAsync();
            var productIds = new List<Guid>();
            // Groups rows on a key built from code, name, factory, specification, supplier and
            // category full name, with Price fixed at 0. How rows merge depends on how
            // UpdateProductDto compares for equality.
            var products = input.GroupBy(x => new UpdateProductDto()
            {
                Price = 0,
                ProductCode = x.ProductCode,
                ProductName = x.ProductName,
                FactoryName = x.FactoryName,
                SpecificationName = x.SpecificationName,
                SupplierName = x.SupplierName,
                CategoryFullName = x.CategoryFullName,
            }).ToList();
            // Products already handled in this call, so a second group with the same six fields
            // reuses the first one instead of querying or inserting again.
            var productEntities = new List<StoreProductEntity>();
            foreach (var item in products)
            {
                if (!productEntities.Any(x => x.ProductName == item.Key.ProductName && x.ProductCode == item.Key.ProductCode
                                              && x.FactoryName == item.Key.FactoryName && x.SupplierName == item.Key.SupplierName && x.SpecificationName == item.Key.SpecificationName
                                              && x.CategoryName == item.Key.CategoryFullName
                ))
                {
                    // An existing product must match all six fields; otherwise a new product is
                    // created, even when only one field differs.
                    var product = await _productRepository.FirstOrDefaultAsync(x => x.ProductName == item.Key.ProductName && x.ProductCode == item.Key.ProductCode
                     && x.FactoryName == item.Key.FactoryName && x.SupplierName == item.Key.SupplierName && x.SpecificationName == item.Key.SpecificationName
                     && x.CategoryName == item.Key.CategoryFullName
                    );
                    if (product != null)
                    {
                        // For an existing product only price and unit change, and both come from
                        // the first row of the group.
                        product.Price = item.First().Price;
                        product.Unit = item.First().Unit;
                        product = await _productRepository.UpdateAsync(product);
                    }
                    else
                    {
                        //这里需要先创建详细分类
                        var category =
                            allCategories.FirstOrDefault(x => x.CategoryFullName == item.Key.CategoryFullName);
                        // A new product needs its category to exist by full name; a missing one
                        // aborts the whole import with an error.
                        if (category == null)
                        {
                            throw new UserFriendlyException("类别:" + item.Key.CategoryFullName + "不存在");
                        }
                        // The factory and supplier Ids are found by name in lists read after they
                        // were ensured above. The stored CategoryName is the full path, which is
                        // what the match on CategoryName relies on.
                        product = new StoreProductEntity(GuidGenerator.Create())
                        {
                            Price = item.First().Price,
                            ProductName = item.Key.ProductName,
                            FactoryName = item.Key.FactoryName,
                            FactoryId = allFactories.FirstOrDefault(x => x.FactoryName == item.Key.FactoryName)?.Id,
                            SupplierName = item.Key.SupplierName,
                            SupplierId = allSuppliers.FirstOrDefault(x => x.SupplierName == item.Key.SupplierName)?.Id,
                            SpecificationName = item.Key.SpecificationName,
                            CategoryName = item.Key.CategoryFullName,
                            CategoryId = category.Id,
                            Remark = item.First().Remark,
                            Unit = item.First().Unit,
                        }.SetProductCode(item.Key.ProductCode);
                        product = await _productRepository.InsertAsync(product);

                    }

                    // productIds collects every product touched, and the store-room warning
                    // refresh at the end works on this list.
                    productIds.Add(product.Id);
                    productEntities.Add(product);
                    // Saving after each product makes the next FirstOrDefaultAsync see it, so it
                    // is not inserted twice.
                    await CurrentUnitOfWork.SaveChangesAsync();
                }
            }
            //添加sku
            foreach (var item in products)
            {
                // Finds the product resolved in the first pass for this group, then picks out the
                // original rows belonging to it.
                var product = productEntities.FirstOrDefault(x => x.ProductName == item.Key.ProductName && x.ProductCode == item.Key.ProductCode
                                                                  && x.FactoryName == item.Key.FactoryName && x.SupplierName == item.Key.SupplierName && x.SpecificationName == item.Key.SpecificationName
                                                                  && x.CategoryName == item.Key.CategoryFullName);
                var items = input.Where(x => x.ProductName == item.Key.ProductName
                                             && x.ProductCode == item.Key.ProductCode
                                             && x.FactoryName == item.Key.FactoryName
                                             && x.SupplierName == item.Key.SupplierName
                                             && x.SpecificationName == item.Key.SpecificationName
                                             && x.CategoryFullName == item.Key.CategoryFullName).ToList();
                foreach (var stockItem in items)
                {
                    // Rows without RoomArea, or with fewer than two segments, are skipped and add
                    // no stock.
                    if (!stockItem.RoomArea.IsNullOrEmpty())
                    {
                        // RoomArea is a "/"-separated path: the first segment is the room and the
                        // last is the area, with any middle segments ignored. "Main/Rack2/A3"
                        // gives room "Main" and area "A3".
                        var roomAreaName = stockItem.RoomArea.Split('/', StringSplitOptions.RemoveEmptyEntries)
                            .ToList();
                        if (roomAreaName.Any() && roomAreaName.Count > 1)
                        {
                            var areaName = roomAreaName.Last();
                            var roomName = roomAreaName.First();
                            // Room and area are matched by name and must already exist; a missing
                            // one aborts the import with an error naming it.
                            var room = await _storeRoomRepository.FirstOrDefaultAsync(x => x.RoomName == roomName);
                            if (room == null)
                            {
                                throw new UserFriendlyException("请先创建库房:" + roomName);
                            }

                            var area = await _storeRoomAreaRepository.FirstOrDefaultAsync(x =>
                                x.RoomId == room.Id &&
                                x.AreaName == areaName);
                            if (area == null)
                            {
                                throw new UserFriendlyException("请先创建库位：" + areaName);
                            }

                            // A SKU is identified by product, room and shelf, with the area's Id
                            // stored as ShelfId.
                            var productSku = await _productSkuRepository.FirstOrDefaultAsync(x =>
                                x.ProductId == product.Id &&
                                x.RoomId == room.Id && x.ShelfId == area.Id);
                            // A new SKU copies the product's descriptive fields; an existing one
                            // only gets its quantity changed.
                            if (productSku == null)
                            {
                                productSku = new ProductSku(GuidGenerator.Create())
                                {
                                    ProductId = product.Id,
                                    ProductName = product.ProductName,
                                    FactoryId = product.FactoryId,
                                    FactoryName = product.FactoryName,
                                    SupplierId = product.SupplierId,
                                    SupplierName = product.SupplierName,
                                    RoomId = room.Id,
                                    ShelfId = area.Id,
                                    Unit = product.Unit,
                                    Num = stockItem.CurrentStock,
                                    TenantId = CurrentTenant.Id
                                };
                                await _productSkuRepository.InsertAsync(productSku);
                            }
                            else
                            {
                                // The quantity is replaced with the imported figure, not added to
                                // it, so re-importing the same rows leaves the stock unchanged.
                                productSku.Num = stockItem.CurrentStock;
                                await _productSkuRepository.UpdateAsync(productSku);
                            }

                            await CurrentUnitOfWork.SaveChangesAsync();
                        }
                    }
                }
            }
            await CurrentUnitOfWork.SaveChangesAsync();
            // The warning manager gets the touched product Ids after all SKUs are saved, so it
            // works from the final quantities.
            await LazyServiceProvider.LazyGetRequiredService<IStoreRoomWarningManager>().UpdateAsync(productIds);
            await CurrentUnitOfWork.SaveChangesAsync();
        }


        /// <summary>
        /// Exports one room's shelved stock in the same row shape the bulk import reads, so the
        /// output can be edited and fed back in.
        /// </summary>
        [RemoteService(isEnabled: false)]
        public async Task<List<UpdateProductStockDto>> GetProductStocksAsync(Guid roomId)
        {
            var skuQuery = await _productSkuRepository.GetQueryableAsync();
            skuQuery = skuQuery.Where(x => x.RoomId == roomId);
            var skus = await AsyncExecuter.ToListAsync(skuQuery);
            // Products and shelves are each loaded in one query up front, and then matched in
            // memory for every SKU.
            var productIds = skus.Select(x => x.ProductId).ToList();
            var products = await _productRepository.GetListAsync(x => productIds.Contains(x.Id));
            var shelves = await _storeRoomAreaRepository.GetListAsync(x => x.RoomId == roomId);
            var stocks = new List<UpdateProductStockDto>();
            foreach (var item in skus)
            {
                // SKUs without a shelf are left out, since the row format needs a room/area path.
                if (item.ShelfId != null)
                {
                    // If the product record is gone, the row keeps the SKU's own product name
                    // while the other product fields are null and Price is zero.
                    var itemProduct = products.FirstOrDefault(p => p.Id == item.ProductId);
                    var stockItem = new UpdateProductStockDto()
                    {
                        ProductName = item.ProductName,
                        Price = itemProduct?.Price ?? decimal.Zero,
                        ProductCode = itemProduct?.ProductCode,
                        Remark = itemProduct?.Remark,
                        SpecificationName = itemProduct?.SpecificationName,
                        SupplierName = itemProduct?.SupplierName,
                        FactoryName = itemProduct?.FactoryName,
                        CategoryFullName = itemProduct?.CategoryName,
                        Unit = itemProduct?.Unit,
                        RoomArea = shelves.FirstOrDefault(r => r.Id == item.ShelfId.Value)?.GetFullName(shelves),
                        CurrentStock = item.Num
                    };

                    stocks.Add(stockItem);
                }
            }

            return stocks;
        }

        /// <summary>
        /// 条码打印接口
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>

        public async Task CodeMarkAsync(CodeMarkRequestDto input)
        {
            // One label event is published per item, sent once the unit of work completes; each
            // product must exist, or GetAsync throws and no label event is sent.
            foreach (var item in input.CodeMarkItems)
            {
                // Each event copies the product's current fields plus the requested label count
                // from the item.
                var product = await _productRepository.GetAsync(item.ProductId);
                await _distributedEventBus.PublishAsync(new CodeMarkEto
                {
                    TenantId = product.TenantId,
                    ProductName = product.ProductName,
                    ProductCode = product.ProductCode,
                    ProductId = product.Id,
                    ProductImages = product.ProductImages,
                    CategoryId = product.CategoryId,
                    CategoryName = product.CategoryName,
                    Remark = product.Remark,
                    SpecificationName = product.SpecificationName,
                    SupplierName = product.SupplierName,
                    FactoryName = product.FactoryName,
                    Unit = product.Unit,
                    Num = item.Num
                }, true, true);
            }
        }
    }
}
