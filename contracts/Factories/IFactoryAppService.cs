/*
 * Contract for factories: create and update share CreateFactoryDto, delete answers with a string,
 * and GetOrAddByName resolves a factory by its name.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Factories;

public interface IFactoryAppService : IApplicationService
{
    Task<FactoryDto> CreateAsync(CreateFactoryDto input);
    Task<FactoryDto> UpdateAsync(CreateFactoryDto input);
    Task<string> DeleteAsync(Guid id);
    Task<PagedResultDto<FactoryDto>> GetListAsync(QueryFactoryDto param);
    Task<FactoryDto> GetOrAddByName(string name);
}
