/*
 * Declares the move service: create a move form and get its Guid back, read one form or a paged
 * list, and take workflow callbacks as WFCallbackDto.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.WorkFlows;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.RequestProductForms;

public interface IMoveStoreAppService : IApplicationService
{
    Task<Guid> MoveRequestFormAddAsync(CreateMoveRequestFormDto input);
    Task<RequestFormDto> GetRequestFormAsync(Guid requestFormId);
    Task<PagedResultDto<RequestFormDto>> GetRequestFormListAsync(QueryRequestFormDto param);
    Task WorkflowCallback(WFCallbackDto input);
}
