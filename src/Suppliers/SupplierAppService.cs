/*
 * Supplier management for authorized callers. Creation and update both require supplier names to
 * be unique. Creation goes through the supplier domain manager, while an update maps the DTO onto
 * the stored entity and saves it through the repository. Deletion is refused while any store
 * product refers to the supplier. Listing filters by keyword and shows the newest first.
 * GetOrAddByName asks the manager to find or create a supplier by name.
 */
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Suppliers.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;

namespace Jalrinix.SparePart.Suppliers
{
    /// <summary>
    /// 供应商应用:专门负责接收和输出DTO（数据传输对象）
    /// </summary>
    [Authorize]
    public class SupplierAppService : ApplicationService, ISupplierAppService
    {
        private readonly IRepository<Supplier, Guid> _supplierRepository;
        /// <summary>
        /// Used only by DeleteAsync, to find products that still reference a supplier.
        /// </summary>
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        private readonly ISupplierManager _supplierManager;

        public SupplierAppService(IRepository<Supplier, Guid> supplierRepository, IRepository<StoreProductEntity, Guid> productRepository, ISupplierManager supplierManager)
        {
            _supplierRepository = supplierRepository;
            _productRepository = productRepository;
            _supplierManager = supplierManager;
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<SupplierDto> CreateAsync(CreateSupplierDto input)
        {
            // Any supplier with exactly this name rejects the create before any mapping is done.
            var exist = await _supplierRepository.FirstOrDefaultAsync(x => x.SupplierName == input.SupplierName);
            if (exist != null)
                throw new UserFriendlyException($"名称{input.SupplierName}已经存在");

            var model = ObjectMapper.Map<CreateSupplierDto, Supplier>(input);
            // The tenant comes from the current context, not from the input, so the new record
            // takes the caller's tenant.
            model.TenantId = CurrentTenant.Id;
            // The DTO is built from the entity the manager returns, not from the mapped model.
            model = await _supplierManager.CreateAsync(model);
            return ObjectMapper.Map<Supplier, SupplierDto>(model);
        }
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<SupplierDto> UpdateAsync(CreateSupplierDto input)
        {
            // UpdateAsync reuses CreateSupplierDto, whose Id is nullable, so a missing Id is
            // rejected before any query runs.
            if (input.Id == null)
                throw new UserFriendlyException($"Id 不能为空");
            var exist = await _supplierRepository.FirstOrDefaultAsync(x => x.SupplierName == input.SupplierName);
            if (exist != null)
            {
                // A name match on the same record is allowed, so a supplier can be saved without
                // renaming it; renaming A to B while another supplier is already named B throws.
                if (exist.Id != input.Id!.Value)
                    throw new UserFriendlyException($"名称{input.SupplierName}已经存在");
            }
            // GetAsync throws when no supplier has this Id, so an unknown Id stops the update
            // here.
            var model = await _supplierRepository.GetAsync(m => m.Id == input.Id!.Value);
            // Copies the DTO fields onto the loaded entity in place.
            ObjectMapper.Map(input, model);
            model = await _supplierRepository.UpdateAsync(model);
            return ObjectMapper.Map<Supplier, SupplierDto>(model);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<string> DeleteAsync(Guid id)
        {
            // Take(3) keeps the message short: if five products use the supplier, only three of
            // their names are shown, followed by 等.
            var usingProductNames = (await _productRepository.GetQueryableAsync()).Where(p => p.SupplierId == id).Select(p => p.ProductName).Take(3).ToList();
            if (usingProductNames.Count > 0)
            {
                throw new UserFriendlyException($"删除失败：{string.Join(",", usingProductNames)}等产品正在使用该厂商！");
            }
            // Reached only when no product references the supplier.
            await _supplierRepository.DeleteAsync(id);
            return "删除成功！";
        }

        /// <summary>
        /// 查询列表
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SupplierDto>> GetListAsync(QuerySupplierDto param)
        {
            //异步查询
            var query = await _supplierRepository.GetQueryableAsync();
            // A blank or whitespace keyword skips the filter; otherwise suppliers are matched by a
            // substring of their name.
            query = query.WhereIf(!param.Keyword.IsNullOrWhiteSpace(), f =>
             f.SupplierName.Contains(param.Keyword)
            );
            // Count and list run on the same unpaged query, so TotalCount equals the number of
            // returned items.
            query = query.OrderByDescending(f => f.CreationTime);
            //总数
            var totalCount = await AsyncExecuter.CountAsync(query);
            //查询数据
            var model = await AsyncExecuter.ToListAsync(query);
            var dto = ObjectMapper.Map<List<Supplier>, List<SupplierDto>>(model);
            return new PagedResultDto<SupplierDto>(totalCount, dto);
        }
        /// <summary>
        /// 根据名称读取或添加
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<SupplierDto> GetOrAddByName(string name)
        {
            // The manager either returns the existing supplier with this name or creates one, and
            // the UnitOfWork attribute keeps both steps in one unit of work.
            var entity = await _supplierManager.CreateIfNotContainsAsync(name);
            return ObjectMapper.Map<Supplier, SupplierDto>(entity);
        }
    }
}
