/*
 * Supplier upkeep. Create and update take the same input, whose Id picks the supplier to update.
 * DeleteAsync answers with a string.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePart.Suppliers.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Suppliers;

public interface ISupplierAppService : IApplicationService
{
    Task<SupplierDto> CreateAsync(CreateSupplierDto input);
    Task<SupplierDto> UpdateAsync(CreateSupplierDto input);
    Task<string> DeleteAsync(Guid id);
    Task<PagedResultDto<SupplierDto>> GetListAsync(QuerySupplierDto param);
    Task<SupplierDto> GetOrAddByName(string name);
}
