/*
 * Declares the requisition service: create a form and get its Guid back, read forms and items in
 * pages, cancel a form with a remark, take workflow and dock-event callbacks, and accept a batch
 * of CreateReceiveApplayDto requisitions in one call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.SparePart.Purchase.Dtos;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.RequestProductForms;

public interface IRequestFormAppService : IApplicationService
{
    Task<Guid> RequestFormAddAsync(CreateRequestFormDto input);
    Task<RequestFormDto> GetRequestFormAsync(Guid requestFormId);
    Task<PagedResultDto<RequestFormDto>> GetRequestFormListAsync(QueryRequestFormDto param);
    Task<PagedResultDto<RequestFormItemDto>> GetRequestFormItemListAsync(QueryRequestFormItemDto input);
    Task WorkflowCallback(ProcessCallbackRequestDto input);
    Task CancelAsync(Guid id, CancelRequestFormDto input);
    Task BatchReceiveApplayAsync(List<CreateReceiveApplayDto> dtos);
    Task DockEventCallback(DockEventCallbackDto dto);
}
