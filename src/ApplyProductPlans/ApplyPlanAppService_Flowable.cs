/*
 * Handles the workflow side of a plan. WorkflowCallback settles an Audit plan as Pass or Reject
 * from the end event name, and only logs when the business id is null, the plan is unknown, the
 * plan is not in Audit, or the event name is not recognised. CancelAsync moves an Audit plan to
 * Cancelled, first stopping its workflow instance when the workflow is required and an instance id
 * is stored.
 */
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.SparePart.AbpFlowable;
using Jalrinix.SparePart.ApplyProductPlans;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.SparePartOperateRecords;
using Jalrinix.SparePart.Store;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using DataPipeline.Application.Contracts.Users;
using Newtonsoft.Json;
using SparePart.Core;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Auditing;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Users;
using Volo.Abp.Uow;
using Jalrinix.SparePart.RequestProductForms;

namespace Jalrinix.SparePart.ApplyProductPlans
{
    public partial class ApplyPlanAppService : SparePartAppService, IApplyPlanAppService
    {
        /// <summary>
        /// 流程回调接口，该接口供abp附带的顺序流转模块调用，此结果决定了流程的结果
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task WorkflowCallback(ProcessCallbackRequestDto input)
        {
            // Only null is caught here; an empty or malformed id reaches Guid.Parse, which throws
            // FormatException.
            if (input.BusinessId == null)
            {
                Logger.LogInformation("物料申请审批流程回调错误:BusinessId为空!");
                return;
            }

            // 加载
            var form = await _applyPlanRepository.FindAsync(Guid.Parse(input.BusinessId));
            if (form == null)
            {
                Logger.LogInformation("物料申请审批流程回调错误:申请单不存在,Id=" + input.BusinessId + "!");
                return;
            }
            // Only Audit plans are settled, so a repeated callback for a plan that is already Pass
            // or Reject is logged and ignored.
            if (form.State != ApplyProductPlanStateEnum.Audit)
            {
                Logger.LogInformation($"物料申请审批流程回调错误:回调函数仅应处理待审批状态的申请单,当前单据状态{form.State}！");
                return;
            }
            // A null or empty event name counts as approval. Because "不通过" contains "通过", both are
            // tested: "审批通过" passes here, while "审批不通过" fails this test and falls to the reject
            // branch.
            if (input.EndEventName.IsNullOrEmpty() || (input.EndEventName.Contains("通过") && !input.EndEventName.Contains("不通过")))
            {
                // 流转到模块结束节点，审批通过
                form.State = ApplyProductPlanStateEnum.Pass;
                // autoSave true writes the new state immediately.
                await _applyPlanRepository.UpdateAsync(form, true); //更新状态到数据库
            }
            else if (input.EndEventName.Contains("驳回") || input.EndEventName.Contains("拒绝") || input.EndEventName.Contains("不通过"))
            {
                form.State = ApplyProductPlanStateEnum.Reject;
                await _applyPlanRepository.UpdateAsync(form, true);
            }
            else
            {
                // With an unrecognised event name, the plan stays in Audit.
                Logger.LogInformation($"物料申请审批流程回调错误:未知的回调状态,{input.EndEventName}！");
            }
        }

        /// <summary>
        /// 流程完成后,不能撤销
        /// </summary>
        /// <param name="input"></param>
        [UnitOfWork]
        public async Task CancelAsync(Guid id, CancelRequestFormDto input)
        {
            // Cancellation is allowed only while the plan is awaiting approval.
            var entity = await _applyPlanRepository.GetAsync(id);
            if ( entity.State != ApplyProductPlanStateEnum.Audit)
                throw new UserFriendlyException("当前单据状态不支持撤销！");
            // The running instance is stopped only when the workflow is required and an instance
            // id was stored; otherwise only the plan's state changes.
            if (Options.IsFlowableRequired)
            {
                if (!string.IsNullOrEmpty(entity.WorkflowTemplateInstanceId))
                {
                    var flowableService = LazyServiceProvider.LazyGetRequiredService<ApplyPlanFlowableHelper>();
                    await flowableService.StopAsync(entity.WorkflowTemplateInstanceId, input.Remark);
                }
            }
            // The cancel remark is kept on the plan and saved immediately with autoSave.
            entity.State = ApplyProductPlanStateEnum.Cancelled;
            entity.CancelRemark = input.Remark;
            await _applyPlanRepository.UpdateAsync(entity, true);
        }
    }
}
