using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpFlowable;
using Jalrinix.SparePart.ApplyProductPlans;
using Jalrinix.SparePart.Purchase;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.SparePart.AbpFlowable;

/// <summary>Starts and stops the approval processes of the demand plans and the purchase applications.</summary>
public class ApplyPlanFlowableHelper : ITransientDependency
{
    public const string ApplyPlanBusinessName = "SparePart.ApplyPlanAdd";
    public const string PurchaseApplayBusinessName = "SparePart.PurchaseApplayAdd";

    private readonly IProcessInstanceClient _client;

    public ApplyPlanFlowableHelper(IProcessInstanceClient client) { _client = client; }

    /// <summary>Starts the plan's approval by the managers of <paramref name="organizationUnitId"/>; keeps the process id on the plan.</summary>
    public async Task StartFlowInstanceAsync(ApplyProductPlan plan, Guid organizationUnitId)
    {
        plan.WorkflowTemplateInstanceId = await _client.StartAsync(new StartProcessInstanceInput
        {
            BusinessName = ApplyPlanBusinessName,
            BusinessId = plan.Id.ToString(),
            Title = plan.Title,
            StarterId = plan.RequestUserId,
            OrganizationUnitId = organizationUnitId,
            Variables = new Dictionary<string, object>
            {
                ["Code"] = plan.Code,
                ["ProductCounts"] = plan.RequestProductFormItems
                    .Select(i => new Dictionary<string, object> { ["ProductId"] = i.ProductId, ["ProductName"] = i.ProductName, ["Count"] = i.Num })
                    .ToList()
            }
        });
    }

    /// <summary>Starts the application's approval by the managers of its department; keeps the process id on it.</summary>
    public async Task StartPurchaseFlowInstanceAsync(PurchaseApplay applay)
    {
        applay.WorkflowInstanceId = await _client.StartAsync(new StartProcessInstanceInput
        {
            BusinessName = PurchaseApplayBusinessName,
            BusinessId = applay.Id.ToString(),
            Title = applay.ApplayName,
            StarterId = applay.CreatorId,
            OrganizationUnitId = applay.DepartmentId,
            Variables = new Dictionary<string, object> { ["ApplayNo"] = applay.ApplayNo, ["TotalAmount"] = applay.TotalAmount }
        });
    }

    /// <summary>Stops a running approval process.</summary>
    public Task StopAsync(string processInstanceId, string remark) => _client.StopAsync(processInstanceId, remark);
}
