/*
 * Supplies the query behind the CRUD list endpoints for product devices, loading each device's
 * product and that product's tags, and narrowing by product name when a filter is given.
 */
using Jalrinix.SparePart.Products.Dtos;
using Microsoft.EntityFrameworkCore;
using SparePart.Core;

namespace Jalrinix.SparePart.Products;

[Authorize]
public class ProductDeviceAppService :
    CrudAppService<
        ProductDevice, ProductDeviceDto, Guid,
        GetProductDeviceRequestDto,
         CreateUpdateProductDeviceDto,
    CreateUpdateProductDeviceDto>, IProductDeviceAppService
{
    private readonly IProductDeviceRepository _repository;

  
    public ProductDeviceAppService(IProductDeviceRepository repository)
        : base(repository)
    {
        _repository = repository;
    }
    
    /// <summary>
    /// A null or empty Filter skips the Where and returns all devices; a filter "pump" keeps
    /// devices whose product name contains "pump".
    /// </summary>
    protected override async Task<IQueryable<ProductDevice>> CreateFilteredQueryAsync(GetProductDeviceRequestDto input)
    {
        var dbSet = await _repository.GetQueryableAsync();
        return dbSet
            .Include(x => x.Product).ThenInclude(x => x.Tags).ThenInclude(x => x.Tag)
            .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Product.ProductName.Contains(input.Filter));
    }

   
    
}
