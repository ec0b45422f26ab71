/*
 * Application-service contract for demand plans: create and update share one input shape, update
 * names the plan by id, and lists come back paged. WorkflowCallback receives process callbacks,
 * while CancelAsync takes a separate cancel form.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.ApplyProductPlans;

public interface IApplyPlanAppService : IApplicationService
{
    Task<ApplyProductPlanDto> CreateAsync(CreateApplyProductPlanDto input);
    Task<ApplyProductPlanDto> UpdateAsync(Guid id, CreateApplyProductPlanDto input);
    Task<ApplyProductPlanDto> GetDataByIdAsync(Guid id);
    Task DeleteAsync(Guid id);
    Task<PagedResultDto<ApplyProductPlanDto>> GetQueryByPageAsync(GetApplyProductPlanDto param);
    Task WorkflowCallback(ProcessCallbackRequestDto input);
    Task CancelAsync(Guid id, CancelRequestFormDto input);
}
