using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpFlowable;
using Jalrinix.SparePart.RequestProductForms;
using SparePart.Core;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.SparePart.AbpFlowable;

/// <summary>Starts and stops the approval processes of the request forms on the workflow server.</summary>
public class AbpFlowableHelper : ITransientDependency
{
    public const string RequestFormBusinessName = "SparePart.RequestFormAdd";
    public const string BorrowFormBusinessName = "SparePart.BorrowFormAdd";
    public const string MoveStoreFormBusinessName = "SparePart.MoveStoreFormAdd";

    private readonly IProcessInstanceClient _client;

    public AbpFlowableHelper(IProcessInstanceClient client) { _client = client; }

    /// <summary>
    /// Starts the form's approval, by the managers of <paramref name="auditOrganizationUnitId"/>, and keeps the process id on
    /// the form. The process carries the requested counts ("ProductCounts"), which the approvers may change.
    /// </summary>
    public async Task StartRequestFormFlowInstanceAsync(RequestProductFormEntity form, Guid auditOrganizationUnitId)
    {
        form.WorkflowTemplateInstanceId = await _client.StartAsync(new StartProcessInstanceInput
        {
            BusinessName = form.FormType switch
            {
                RequestFormTypeEnum.Borrow => BorrowFormBusinessName,
                RequestFormTypeEnum.StoreMove => MoveStoreFormBusinessName,
                _ => RequestFormBusinessName
            },
            BusinessId = form.Id.ToString(),
            Title = form.Title,
            StarterId = form.RequestUserId,
            OrganizationUnitId = auditOrganizationUnitId,
            Variables = new Dictionary<string, object>
            {
                ["Code"] = form.Code,
                ["ProductCounts"] = form.RequestProductFormItems
                    .Select(i => new Dictionary<string, object> { ["ProductId"] = i.ProductId, ["ProductName"] = i.ProductName, ["Count"] = i.Num })
                    .ToList()
            }
        });
    }

    /// <summary>Stops a running approval process.</summary>
    public Task StopAsync(string processInstanceId, string remark) => _client.StopAsync(processInstanceId, remark);
}
