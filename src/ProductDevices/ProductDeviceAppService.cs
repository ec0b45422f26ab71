/*
 * Exposes create, read, update, delete and list operations for ProductDevice entities through
 * ABP's CrudAppService, and every endpoint requires an authenticated caller. Only the list query
 * is customized: it loads each device with its product and that product's tags, and narrows the
 * results by product name when a filter is given.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Products.Dtos;
using Jalrinix.SparePart.Products.ProductDevices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.ProductDevices
{
    [Authorize]
    public class ProductDeviceAppService :
        CrudAppService<ProductDevice, ProductDeviceDto, Guid, GetProductDeviceRequestDto, CreateUpdateProductDeviceDto, CreateUpdateProductDeviceDto>, IProductDeviceAppService
    {
        private readonly IProductDeviceRepository _repository;

        public ProductDeviceAppService(IProductDeviceRepository repository) : base(repository)
        {
            _repository = repository;
        }

        protected override async Task<IQueryable<ProductDevice>> CreateFilteredQueryAsync(GetProductDeviceRequestDto input)
        {
            // Product, then its Tags, then each Tag are eager-loaded so returned DTOs can carry
            // tag data. A null or empty Filter adds no condition and returns all devices;
            // otherwise only devices whose ProductName contains the filter text remain, e.g.
            // "pump" keeps "Water pump A".
            return (await _repository.GetQueryableAsync())
                .Include(x => x.Product)
                .ThenInclude(x => x.Tags)
                .ThenInclude(x => x.Tag)
                .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Product.ProductName.Contains(input.Filter));

        }
    }
}
