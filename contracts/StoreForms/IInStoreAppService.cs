using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Store;

/// <summary>Inbound forms: create, read, list, and the WMS's inbound by codes.</summary>
public interface IInStoreAppService : IApplicationService
{
    /// <summary>Creates an inbound form (merged with the operator's forms of the day) and returns its id.</summary>
    Task<Guid> InStoreAsync(CreateInStoreFormDto input);

    Task<StoreFormDto> GetInStoreFormAsync(Guid inStoreFormId);

    Task<PagedResultDto<StoreFormDto>> GetInStoreFormListAsync(QueryInStoreFormDto param);

    Task InStoreFromWmsAsync(ImportInStoreFormDto input);
}
