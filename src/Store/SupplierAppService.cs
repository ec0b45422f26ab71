/*
 * Manages suppliers. Create and update reject a name that another supplier already has. Delete
 * refuses while any product still references the supplier. Listing filters by keyword, and
 * GetOrAddByName hands the lookup-or-create to the supplier manager.
 */
using Jalrinix.SparePart.Suppliers;
using SparePart.Core;

namespace Jalrinix.SparePart.Store;

[Authorize]
public class SupplierAppService : ApplicationService, ISupplierAppService
{
    private readonly IRepository<Supplier, Guid> _supplierRepository;
    private readonly IRepository<StoreProductEntity, Guid> _productRepository;
    private readonly ISupplierManager _supplierManager;

    public SupplierAppService(
          IRepository<Supplier, Guid> supplierRepository,
          IRepository<StoreProductEntity, Guid> productRepository,
          ISupplierManager supplierManager)
    {
        _supplierRepository = supplierRepository;
        _productRepository = productRepository;
        _supplierManager = supplierManager;
    }

    public async Task<SupplierDto> CreateAsync(CreateSupplierDto input)
    {
        var exist = await _supplierRepository.FirstOrDefaultAsync(x => x.SupplierName == input.SupplierName);
        if (exist != null)
        {
            throw new UserFriendlyException($"名称{input.SupplierName}已经存在");
        }

        Supplier entity = ObjectMapper.Map<CreateSupplierDto, Supplier>(input);

        // The tenant comes from the caller's context and is null on the host side.
        entity.TenantId = CurrentTenant.Id;
        entity = await _supplierManager.CreateAsync(entity);

        return ObjectMapper.Map<Supplier, SupplierDto>(entity);
    }

    public async Task<SupplierDto> UpdateAsync(CreateSupplierDto input)
    {
        if (input.Id == null)
        {
            throw new UserFriendlyException("Id 不能为空");
        }
        //检查出厂商名称是否重复
        var exist = await _supplierRepository.FirstOrDefaultAsync(x => x.SupplierName == input.SupplierName);
        if (exist != null)
        {
            //允许自身的名称保存
            if (exist.Id != input.Id.Value)
            {
                throw new UserFriendlyException($"名称{input.SupplierName}已经存在");
            }
        }

        // GetAsync throws an entity-not-found error when no supplier has this Id.
        Supplier entity = await _supplierRepository.GetAsync(m => m.Id == input.Id.Value);

        ObjectMapper.Map(input, entity);

        entity = await _supplierRepository.UpdateAsync(entity);

        return ObjectMapper.Map<Supplier, SupplierDto>(entity);
    }

    public async Task<string> DeleteAsync(Guid id)
    {
        // At most three product names are read, only to build the message, e.g.
        // "删除失败：X,Y,Z等产品正在使用该厂商！" even when more products use the supplier.
        var notAllowNames = (await _productRepository.GetQueryableAsync())
                    .Where(p => p.SupplierId == id)
                    .Select(p => p.ProductName)
                    .Take(3).ToList();

        if (notAllowNames.Count > 0)
        {
            throw new UserFriendlyException("删除失败：" + notAllowNames.JoinAsString(",") + "等产品正在使用该厂商！");
        }
        await _supplierRepository.DeleteAsync(id);
        return "删除成功！";
    }

    /// <summary>
    /// Despite the paged result type, every matching row is returned, newest first, so totalCount
    /// equals the number of items.
    /// </summary>
    public async Task<PagedResultDto<SupplierDto>> GetListAsync(QuerySupplierDto param)
    {
        var query = await _supplierRepository.GetQueryableAsync();
        //根据关键字模糊搜索
        query = query.WhereIf(!param.Keyword.IsNullOrWhiteSpace(), f => f.SupplierName.Contains(param.Keyword));
        //排序
        query = query.OrderByDescending(f => f.CreationTime);
        var totalCount = await AsyncExecuter.CountAsync(query);
        var allItems = await AsyncExecuter.ToListAsync(query);
        List<SupplierDto> items = ObjectMapper.Map<List<Supplier>, List<SupplierDto>>(allItems);
        return new PagedResultDto<SupplierDto>(totalCount, items);
    }

    /// <summary>
    /// The unit of work lets the manager's lookup and any insert it makes complete together.
    /// </summary>
    [UnitOfWork]
    public async Task<SupplierDto> GetOrAddByName(string name)
    {

        var entity = await _supplierManager.CreateIfNotContainsAsync(name);
        return ObjectMapper.Map<Supplier, SupplierDto>(entity);
    }


}
