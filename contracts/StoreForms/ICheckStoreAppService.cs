/*
 * Contract for stock-taking: counted lines go in and the new form's id comes back. Forms are
 * listed with the inbound filter, and counted lines with their own filter and page totals.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Store;

/// <summary>Stock-taking forms: create, read, list forms and counted lines.</summary>
public interface ICheckStoreAppService : IApplicationService
{
    Task<Guid> CheckStoreAsync(CreateCheckStoreFormDto input);

    Task<StoreFormDto> GetCheckStoreFormAsync(Guid checkStoreFormId);

    Task<PagedResultDto<StoreFormDto>> GetCheckStoreFormListAsync(QueryInStoreFormDto param);

    Task<CheckStoreFormItemPagedResultDto<CheckStoreFormItemDto>> GetCheckStoreFormItemListAsync(QueryCheckStoreFormItemDto param);
}
