/*
 * Handles the local event raised when a purchase application is submitted. Inside the event's
 * tenant, it loads the application and checks that it still needs an approval process. If so, it
 * starts one through the flowable helper and saves the application.
 */
using System.Threading.Tasks;
using Jalrinix.SparePart.AbpFlowable;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Purchase;

/// <summary>Starts the approval process of a submitted purchase application.</summary>
public class PurchaseApplayFlowableEventHandler : ILocalEventHandler<PurchaseApplayFlowableEventData>, ITransientDependency
{
    private readonly IPurchaseApplayRepository _repository;
    private readonly ApplyPlanFlowableHelper _flowableHelper;
    private readonly ICurrentTenant _currentTenant;
    private readonly ILogger<PurchaseApplayFlowableEventHandler> _logger;

    public PurchaseApplayFlowableEventHandler(IPurchaseApplayRepository repository, ApplyPlanFlowableHelper flowableHelper,
        ICurrentTenant currentTenant, ILogger<PurchaseApplayFlowableEventHandler> logger)
    {
        _repository = repository; _flowableHelper = flowableHelper; _currentTenant = currentTenant; _logger = logger;
    }

    public async Task HandleEventAsync(PurchaseApplayFlowableEventData eventData)
    {
        // The event's tenant is in force for the lookup, the workflow start and the save.
        // Disposing the scope restores the previous tenant.
        using (_currentTenant.Change(eventData.TenantId))
        {
            var applay = await _repository.FindAsync(eventData.PurchaseApplayId);
            // Skips an application that is missing, no longer awaiting approval, or already has a
            // workflow instance, so a repeated event starts no second process.
            if (applay == null || applay.Status != PurchaseApplayEnum.待审批 || !string.IsNullOrEmpty(applay.WorkflowInstanceId))
            {
                _logger.LogInformation("采购申请{Id}无需发起审批流程", eventData.PurchaseApplayId);
                return;
            }
            await _flowableHelper.StartPurchaseFlowInstanceAsync(applay);
            // Saves with autoSave so the application is written before the tenant scope ends.
            await _repository.UpdateAsync(applay, autoSave: true);
        }
    }
}
