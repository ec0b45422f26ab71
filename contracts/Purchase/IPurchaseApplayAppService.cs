/*
 * Declares the purchase-application service: the ABP CRUD operations over PurchaseApplayDto keyed
 * by Guid, with one DTO for both create and update, plus a flat listing of lines, cancellation
 * with a remark, and callbacks from the workflow engine and for dock events.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.SparePart.Purchase.Dtos;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Purchase;

public interface IPurchaseApplayAppService : ICrudAppService<PurchaseApplayDto, Guid, GetPurchaseApplayDto, CreateUpdatePurchaseApplayDto, CreateUpdatePurchaseApplayDto>
{
    Task<PagedResultDto<PurchaseApplayViewDto>> GetViewListAsync(GetPurchaseApplayViewDto input);
    Task WorkflowCallback(ProcessCallbackRequestDto input);
    Task CancelAsync(Guid id, CancelRequestFormDto input);
    Task DockEventCallback(DockEventCallbackDto dto);
}
