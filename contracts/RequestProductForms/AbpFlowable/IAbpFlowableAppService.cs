/*
 * Declares one workflow-callback entry point that takes the engine's ProcessCallbackRequestDto.
 */
using System.Threading.Tasks;
using Jalrinix.AbpFlowable.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.RequestProductForms.AbpFlowable;

public interface IAbpFlowableAppService : IApplicationService
{
    Task WorkflowCallback(ProcessCallbackRequestDto input);
}
