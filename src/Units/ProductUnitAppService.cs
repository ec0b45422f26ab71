/*
 * Product-unit management for authorized callers. Create maps the DTO and inserts it under the
 * current tenant, and update changes only the unit name of an existing record. Delete removes a
 * unit by id, and listing filters by keyword and orders by name. Each method works directly on the
 * one repository, and no domain manager is involved.
 */
using Jalrinix.SparePart.Units.Dtos;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace Jalrinix.SparePart.Units
{
    /// <summary>
    ///单位应用:专门负责接收和输出DTO（数据传输对象）
    /// </summary>
    [Authorize]
    public class ProductUnitAppService : ApplicationService, IProductUnitAppService
    {
        private readonly IRepository<ProductUnitList, Guid> _productUnitRepository;

        public ProductUnitAppService(IRepository<ProductUnitList, Guid> productUnitRepository)
        {
            _productUnitRepository = productUnitRepository;

        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ProductUnitDto> CreateAsync(CreateProductUnitDto input)
        {
            var model = ObjectMapper.Map<CreateProductUnitDto, ProductUnitList>(input);
            // The tenant comes from the current context, not from the input.
            model.TenantId = CurrentTenant.Id;
            var entity = await _productUnitRepository.InsertAsync(model);
            return ObjectMapper.Map<ProductUnitList, ProductUnitDto>(entity);
        }
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ProductUnitDto> UpdateAsync(CreateProductUnitDto input)
        {
            // GetAsync throws when no unit has this Id, so updating an unknown unit fails here.
            var model = await _productUnitRepository.GetAsync(m=>m.Id==input.Id);
            // Only UnitName is copied; any other DTO fields are left out of the update.
            model.UnitName = input.UnitName;
            var entity = await _productUnitRepository.UpdateAsync(model);
            return ObjectMapper.Map<ProductUnitList, ProductUnitDto>(entity);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<string> DeleteAsync(Guid id)
        {
            // The success text is returned once the repository call completes.
            await _productUnitRepository.DeleteAsync(id);
            return "删除成功！";
        }

        /// <summary>
        /// 查询列表
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<ProductUnitDto>> GetListAsync(QueryProductUnitDto param)
        {
            //异步查询
            var query = await _productUnitRepository.GetQueryableAsync();
            // A blank keyword returns every unit; otherwise units are matched by a substring of
            // their name.
            query = query.WhereIf(!param.Keyword.IsNullOrWhiteSpace(), f =>
             f.UnitName.Contains(param.Keyword)
            );
            // Sorted alphabetically by name, where suppliers are listed newest first.
            query = query.OrderBy(f => f.UnitName);
            //总数
            var totalCount = await AsyncExecuter.CountAsync(query);
            //查询数据
            var model = await AsyncExecuter.ToListAsync(query);
            // All matching rows are mapped with no Skip or Take, so TotalCount equals the number
            // of items returned.
            var dto = ObjectMapper.Map<List<ProductUnitList>, List<ProductUnitDto>>(model);
            return new PagedResultDto<ProductUnitDto>(totalCount, dto);
        }

    }
}
