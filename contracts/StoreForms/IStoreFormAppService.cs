using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Store;

/// <summary>All store forms: read, list, and the day and month totals put in and taken out.</summary>
public interface IStoreFormAppService : IApplicationService
{
    Task<StoreFormDto> GetAsync(Guid id);

    Task<PagedResultDto<StoreFormDto>> GetListAsync(GetStoreFormRequestDto input);

    Task<StoreFormDateStatisticsDto> GetCurrentDateStatisticsAsync(GetCurrentDateStatisticsRequestDto input);

    Task<ListResultDto<StoreFormDateStatisticsDto>> GetStoreFormMonthStatisticsAsync(GetStoreFormMonthStatisticsRequestDto input);
}
