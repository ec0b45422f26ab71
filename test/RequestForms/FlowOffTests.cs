/*
 * Tests forms on the default host, where approval is off, and on a host that publishes finished
 * requisitions and purchases to other systems. With approval off, requisitions, borrowings, plans
 * and purchases are saved and checked in one scope: they reach their end states at once, and none
 * of their ids appear among started process instances. Withdrawal of a waiting plan and purchase
 * is checked the same way. The publishing factory layers two settings over the approval-on host,
 * and its test drives the workflow callbacks itself before reading the events recorded on the
 * distributed event bus.
 */
using Jalrinix.AbpFlowable;
using Jalrinix.SparePart.ApplyProductPlans;
using Jalrinix.SparePart.Purchase;
using Jalrinix.SparePart.Purchase.Dtos;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Microsoft.Extensions.DependencyInjection;
using SparePart.Core;

namespace Jalrinix.SparePart.RequestForms;

/// <summary>With approval off (the host's setting), forms take effect at once and start no process.</summary>
public class FlowOffTests : IClassFixture<SparePartFactory>
{
    private readonly SparePartFactory _factory;
    public FlowOffTests(SparePartFactory factory) { _factory = factory; }

    [Fact]
    public async Task Without_approval_forms_take_effect_at_once_and_start_no_process()
    {
        // Fresh room and two products for this test.
        var stock = await _factory.RunAsync(sp => Stock.SeedAsync(sp));
        // The same two lines feed both the requisition and the borrowing.
        var items = new List<CreateRequestFormItemDto> { new() { ProductId = stock.P1, Num = 2 }, new() { ProductId = stock.P2, Num = 1 } };
        // The app service class is resolved by its concrete type, with the requisition process
        // key.
        var requisition = await _factory.RunAsync(sp => sp.GetRequiredService<RequestFromAppService>().RequestFormAddAsync(new CreateRequestFormDto { ProcessDefinitionKey = "requisition", RoomId = stock.RoomId, Items = items }));
        var borrowing = await _factory.RunAsync(sp => sp.GetRequiredService<IBorrowAppService>().BorrowRequestFormAddAsync(new CreateRequestFormDto { RoomId = stock.RoomId, Items = items }));
        // A plan created in Audit would wait for approval if approval were on.
        var plan = await _factory.RunAsync(sp => sp.GetRequiredService<IApplyPlanAppService>().CreateAsync(new CreateApplyProductPlanDto
        {
            State = ApplyProductPlanStateEnum.Audit, Items = [new() { ProductId = stock.P1, Num = 1 }, new() { ProductId = stock.P2, Num = 1 }]
        }));
        var purchase = await _factory.RunAsync(sp => sp.GetRequiredService<IPurchaseApplayAppService>().CreateAsync(new CreateUpdatePurchaseApplayDto
        {
            ApplayName = "P", Status = PurchaseApplayEnum.待审批, Items = [new() { ProductName = "Filter", Num = 1 }, new() { ProductName = "Belt", Num = 1 }]
        }));

        // All reads share one scope so every repository sees the saved forms.
        await _factory.RunAsync(async sp =>
        {
            var forms = sp.GetRequiredService<IRequestProductFormRepository>();
            // With no approval the requisition goes straight to its final state without waiting.
            Assert.Equal(RequestProductFormStateEnum.已领用, (await forms.GetAsync(requisition)).State);
            Assert.Equal(RequestProductFormStateEnum.Audited, (await forms.GetAsync(borrowing)).State);
            // Locked quantities of P1 and P2 after both forms are saved.
            Assert.Equal((2m, 1m), await stock.LocksAsync(sp));
            // The purchase saved in a waiting status starts no process, so it has no instance id.
            Assert.Null((await sp.GetRequiredService<IPurchaseApplayRepository>().GetAsync(purchase.Id)).WorkflowInstanceId);
            var started = sp.GetRequiredService<InMemoryProcessInstanceClient>().Instances.Values.Select(x => x.Input.BusinessId);
            // None of the four form ids appears as the business id of any process in the in-memory
            // client.
            Assert.DoesNotContain(started, id => id == requisition.ToString() || id == borrowing.ToString() || id == plan.Id.ToString() || id == purchase.Id.ToString());
        });
        // Checked on the DTO that creation returned: the plan keeps Audit and has no process
        // instance.
        Assert.Equal((ApplyProductPlanStateEnum.Audit, null), (plan.State, plan.WorkflowTemplateInstanceId));
    }

    [Fact]
    public async Task Without_approval_a_waiting_plan_and_purchase_are_withdrawn()
    {
        var stock = await _factory.RunAsync(sp => Stock.SeedAsync(sp));
        var plan = await _factory.RunAsync(sp => sp.GetRequiredService<IApplyPlanAppService>().CreateAsync(new CreateApplyProductPlanDto { State = ApplyProductPlanStateEnum.Audit, Items = [new() { ProductId = stock.P1, Num = 1 }] }));
        var purchase = await _factory.RunAsync(sp => sp.GetRequiredService<IPurchaseApplayAppService>().CreateAsync(new CreateUpdatePurchaseApplayDto { ApplayName = "P", Status = PurchaseApplayEnum.待审批, Items = [new() { ProductName = "Filter", Num = 1 }] }));
        // Both are withdrawn while in their waiting states, each with a remark.
        await _factory.RunAsync(sp => sp.GetRequiredService<IApplyPlanAppService>().CancelAsync(plan.Id, new CancelRequestFormDto { Remark = "plan changed" }));
        await _factory.RunAsync(sp => sp.GetRequiredService<IPurchaseApplayAppService>().CancelAsync(purchase.Id, new CancelRequestFormDto { Remark = "too dear" }));

        var withdrawnPlan = await _factory.RunAsync(sp => sp.GetRequiredService<IApplyPlanAppService>().GetDataByIdAsync(plan.Id));
        var withdrawnPurchase = await _factory.RunAsync(sp => sp.GetRequiredService<IPurchaseApplayAppService>().GetAsync(purchase.Id));
        // Withdrawal keeps the remark on the plan as its cancel remark.
        Assert.Equal((ApplyProductPlanStateEnum.Cancelled, "plan changed"), (withdrawnPlan.State, withdrawnPlan.CancelRemark));
        // The purchase likewise ends withdrawn and keeps its remark.
        Assert.Equal((PurchaseApplayEnum.已作废, "too dear"), (withdrawnPurchase.Status, withdrawnPurchase.CancelRemark));
    }
}

/// <summary>The host telling the other systems of taken requisitions and approved purchases (CommonSettings:IsPublish_*).</summary>
public class PublishingSparePartFactory : FlowableSparePartFactory
{
    /// <summary>
    /// The base host is configured first, then both publish switches are set on top of it.
    /// </summary>
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("CommonSettings:IsPublish_ReceiveApplay", "true");
        builder.UseSetting("CommonSettings:IsPublish_PurchaseApplay", "true");
    }
}

/// <summary>
/// Runs against the publishing host so that callbacks publish events.
/// </summary>
public class PublishingTests : IClassFixture<PublishingSparePartFactory>
{
    private readonly PublishingSparePartFactory _factory;
    public PublishingTests(PublishingSparePartFactory factory) { _factory = factory; }

    [Fact]
    public async Task Approved_requisitions_and_purchases_are_told_to_the_other_systems_when_saved()
    {
        var stock = await _factory.RunAsync(sp => Stock.SeedAsync(sp));
        // An approving unit is given so the requisition waits for a process, which the callback
        // below then ends.
        var requisition = await _factory.RunAsync(sp => sp.GetRequiredService<RequestFromAppService>().RequestFormAddAsync(new CreateRequestFormDto
        {
            ProcessDefinitionKey = "requisition", RoomId = stock.RoomId, AuditOrganizationUnitId = Guid.NewGuid(),
            Items = [new() { ProductId = stock.P1, Num = 2 }, new() { ProductId = stock.P2, Num = 1 }]
        }));
        // The total of 50 is checked again on the published event.
        var purchase = await _factory.RunAsync(sp => sp.GetRequiredService<IPurchaseApplayAppService>().CreateAsync(new CreateUpdatePurchaseApplayDto
        {
            ApplayName = "P", Status = PurchaseApplayEnum.待审批, TotalAmount = 50, Items = [new() { ProductName = "Filter", Num = 1 }, new() { ProductName = "Belt", Num = 1 }]
        }));
        // The callbacks carry only the business id, with no end event or state; the test takes
        // them as approval.
        await _factory.RunAsync(sp => sp.GetRequiredService<RequestFromAppService>().WorkflowCallback(new() { BusinessId = requisition.ToString() }));
        await _factory.RunAsync(sp => sp.GetRequiredService<IPurchaseApplayAppService>().WorkflowCallback(new() { BusinessId = purchase.Id.ToString() }));

        // Reads every event recorded on the host's distributed event bus.
        var published = _factory.Services.GetRequiredService<Volo.Abp.EventBus.Distributed.DistributedEventBus>().PublishedEvents.ToList();
        // Exactly one requisition event for this form, carrying the seeded room's name and both
        // items.
        var form = Assert.Single(published.OfType<RequestProductFormEto>(), x => x.Id == requisition);
        Assert.Equal(("Room", 2), (form.RoomName, form.Items.Count));
        // The purchase event carries the creator's user name and the total of 50.
        Assert.Equal(("WangLi", 50m), published.OfType<PurchaseApplayEto>().Where(x => x.Id == purchase.Id).Select(x => (x.CreatorName, x.TotalAmount)).Single());
    }
}
