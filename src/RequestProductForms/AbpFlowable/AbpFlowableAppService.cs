/*
 * Applies the result of an approval workflow to a request form, and only when the Flowable option
 * is on. It finds the form by BusinessId and acts only on a Pending form. It then reads
 * EndEventName: approval moves the form to Pending_Warehouse and may rewrite item quantities,
 * while rejection sets it to Cancel. Every early exit logs a message and leaves the form
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.RequestProductForms.AbpFlowable.Dtos;
using Jalrinix.AbpFlowable.Dtos;
using Microsoft.Extensions.Logging;
using SparePart.Core;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.RequestProductForms.AbpFlowable
{
    /// <summary>
    /// 申领单流程回调函数
    /// </summary>
    public class AbpFlowableAppService : SparePartAppService,IAbpFlowableAppService
    {
        private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
        public AbpFlowableAppService(IRepository<RequestProductFormEntity, Guid> requestFormRepository)
        {
            _requestFormRepository = requestFormRepository;
        }

        /// <summary>
        /// When Options.IsFlowableRequired is false, the whole callback does nothing.
        /// </summary>
        public async Task WorkflowCallback(ProcessCallbackRequestDto input)
        {
            //1.检查数据
            //2.查找申领单记录
            //3.处理申领单状态

            if (Options.IsFlowableRequired)
            {
                if (input.BusinessId == null)
                {
                    Logger.LogInformation($"申领单审批流程回调错误:BusinessId为空!");
                    return;
                }
                // Guid.Parse throws on a non-GUID BusinessId, and nothing here catches that
                // exception.
                var requestForm=await _requestFormRepository.FindAsync(Guid.Parse(input.BusinessId));
                if (requestForm == null)
                {
                    Logger.LogInformation($"申领单审批流程回调错误:申请单不存在,RequestFormId={input.BusinessId}!");
                    return;
                }

                // Only Pending forms are changed, so a repeated callback for a form that is
                // already decided is logged and ignored.
                if (requestForm.State != RequestProductFormStateEnum.Pending)
                {
                    Logger.LogInformation($"申领单审批流程回调错误:回调函数仅应处理待审批状态的申请单,当前单据状态{requestForm.State}！");
                    return;
                }


                // An empty event name counts as approval. "不通过" contains "通过", so it is excluded
                // here. For example, "审批不通过" skips this branch and falls through to Cancel.
                if (input.EndEventName.IsNullOrEmpty() || (input.EndEventName.Contains("通过") && !input.EndEventName.Contains("不通过")))
                {
                    requestForm.State = RequestProductFormStateEnum.Pending_Warehouse;
                    try
                    {
                        //如果ExtraProperties有ProductCounts属性，进行检查！怕意外情况
                        if (input.ExtraProperties.ContainsKey("ProductCounts"))
                        {
                            // A value that is not this list type throws, and the catch logs it.
                            // The state set above is still saved.
                            var countInfos = (List<WorkflowCallbackProductCountInfoDto>)input.ExtraProperties["ProductCounts"];
                            foreach (var countInfo in countInfos)
                            {
                                // Only the first item with a matching ProductId is updated, and
                                // counts for unknown products are skipped. If a product appears
                                // twice, the later count wins.
                                var item = requestForm.RequestProductFormItems.FirstOrDefault(x => x.ProductId == countInfo.ProductId);
                                if (item != null)
                                {
                                    item.Num = countInfo.Count;
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.LogError($"解析产品数量信息出错！");
                        Logger.LogWarning(JsonSerializer.Serialize(input.ExtraProperties));
                        Logger.LogException(e);
                    }

                    // Saves after the try block, so a failure while reading the counts still
                    // approves the form.
                    await _requestFormRepository.UpdateAsync(requestForm);
                }
                else if (input.EndEventName.Contains("驳回") || input.EndEventName.Contains("拒绝") || input.EndEventName.Contains("不通过"))
                {
                    requestForm.State = RequestProductFormStateEnum.Cancel;
                    await _requestFormRepository.UpdateAsync(requestForm);
                }
                else
                {
                    // Any other event name leaves the form Pending.
                    Logger.LogInformation($"申领单审批流程回调错误:未知的回调状态,{input.EndEventName}！");
                    return;
                }

            }
        }
    }
}
