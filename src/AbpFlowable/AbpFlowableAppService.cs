/*
 * Processes approval-workflow callbacks for request product forms. It finds the form by the
 * callback's BusinessId and acts only on forms still in Approving. The end-event name then sets
 * the form to Passed or Rejected. On a pass, item quantities may first be overwritten from the
 * ProductCounts extra property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Store.RequestForm;
using Microsoft.Extensions.Logging;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.AbpFlowable;

public class AbpFlowableAppService : SparePartAppService, IAbpFlowableAppService
{
    private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;

    public AbpFlowableAppService(
        IRepository<RequestProductFormEntity, Guid> requestFormRepository)
    {
        _requestFormRepository = requestFormRepository;
    }

    /// <summary>
    /// 工作流回调
    /// </summary>
    public async Task WorkflowCallback(ProcessCallbackRequestDto input)
    {
        // When the flowable option is off, every callback is ignored without logging.
        if (!Options.IsFlowableRequired) return;

        if (input.BusinessId == null)
        {
            Logger.LogInformation("申领单审批流程回调错误:BusinessId为空!");
            return;
        }

        // Guid.Parse throws on a BusinessId that is not a GUID, so such input ends in an exception
        // instead of a log line.
        var requestForm =
            await _requestFormRepository.FindAsync(Guid.Parse(input.BusinessId));

        if (requestForm == null)
        {
            Logger.LogInformation(
                $"申领单审批流程回调错误:申请单不存在,RequestFormId={input.BusinessId}!");
            return;
        }

        // A repeated callback for a form already Passed or Rejected is logged and dropped.
        if (requestForm.State != RequestProductFormStateEnum.Approving)
        {
            Logger.LogInformation($"申领单审批流程回调错误:回调函数仅应处理待审批状态的申请单,当前单据状态{requestForm.State}！");
            return;
        }

        // An empty end-event name counts as a pass. "不通过" contains "通过", hence the second test:
        // "审批通过" passes, while "审批不通过" fails here and is matched as Rejected below.
        if (input.EndEventName.IsNullOrEmpty() || (input.EndEventName.Contains("通过") && !input.EndEventName.Contains("不通过")))
        {
            requestForm.State = RequestProductFormStateEnum.Passed;

            try
            {
                if (input.ExtraProperties.ContainsKey("ProductCounts"))
                {
                    // The value must already be a List of WorkflowCallbackProductCountInfoDto;
                    // otherwise the cast throws, is logged, and the form is still saved as Passed
                    // with its old quantities. Products not on the form are skipped.
                    foreach (var item in (List<WorkflowCallbackProductCountInfoDto>)input.ExtraProperties["ProductCounts"])
                    {
                        var requestProductItem = requestForm.RequestProductFormItems.FirstOrDefault(x =>
                            x.ProductId == item.ProductId);

                        if (requestProductItem != null)
                        {
                            requestProductItem.Num = item.Count;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("解析产品数量信息出错！");
                Logger.LogWarning(JsonSerializer.Serialize(input.ExtraProperties, true, false));
                Logger.LogException(e);
            }
            
            // The true argument saves at once rather than at the end of the unit of work.
            await _requestFormRepository.UpdateAsync(requestForm,true);
        }
        else if (input.EndEventName.Contains("驳回") || input.EndEventName.Contains("拒绝") || input.EndEventName.Contains("不通过"))

        {
            requestForm.State = RequestProductFormStateEnum.Rejected;
            await _requestFormRepository.UpdateAsync(requestForm,true);
        }
        else
        {
            Logger.LogInformation($"申领单审批流程回调错误:未知的回调状态,{input.EndEventName}！");
        }
    }
}
