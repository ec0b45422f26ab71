/*
 * Unit-of-measure service: create and update share one input, the list is filtered by a name
 * keyword, and DeleteAsync answers with a string.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePart.Units.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Units;

public interface IProductUnitAppService : IApplicationService
{
    Task<ProductUnitDto> CreateAsync(CreateProductUnitDto input);
    Task<ProductUnitDto> UpdateAsync(CreateProductUnitDto input);
    Task<string> DeleteAsync(Guid id);
    Task<PagedResultDto<ProductUnitDto>> GetListAsync(QueryProductUnitDto param);
}
