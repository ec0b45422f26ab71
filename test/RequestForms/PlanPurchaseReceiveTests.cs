/*
 * Tests demand plans, purchase applications with department budgets, and receive-apply records
 * through their app services on the approval-on host. Each service is resolved in a fresh scope by
 * the generic call helpers. Forms are built by small builders, then moved through draft, submit,
 * workflow callback, withdrawal, docking and deletion, and read back by id or list to check
 * states, codes and side effects. Process state is read from the in-memory process client. Budget
 * usage is read after approval, and refusals are checked by their exact messages.
 */
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.SparePart.AbpFlowable;
using Jalrinix.SparePart.ApplyProductPlans;
using Jalrinix.SparePart.Purchase;
using Jalrinix.SparePart.Purchase.Dtos;
using Jalrinix.SparePart.Receive;
using Jalrinix.SparePart.Receive.Dtos;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.SparePartOperateRecords;
using Microsoft.Extensions.DependencyInjection;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.RequestForms;

/// <summary>Demand plans, purchase applications with budgets, receive-apply records; approval on.</summary>
public class PlanPurchaseReceiveTests : IClassFixture<FlowableSparePartFactory>
{
    /// <summary>
    /// Fixed organization unit id used as the requesting unit on plans and the department on
    /// receive records.
    /// </summary>
    private static readonly Guid Maintenance = Guid.Parse("5a1d0c6e-0000-4000-8000-000000000001");
    private readonly FlowableSparePartFactory _factory;
    public PlanPurchaseReceiveTests(FlowableSparePartFactory factory) { _factory = factory; }

    /// <summary>
    /// Each call resolves the service in its own scope, so every step reads what earlier calls
    /// saved.
    /// </summary>
    private Task<T> Call<TService, T>(Func<TService, Task<T>> call) => _factory.RunAsync(sp => call(sp.GetRequiredService<TService>()));
    private Task Call<TService>(Func<TService, Task> call) => _factory.RunAsync(sp => call(sp.GetRequiredService<TService>()));

    /// <summary>
    /// P1's quantity defaults to 4 and can be changed, so a later update is visible in the
    /// read-back. P2 is always 1.5.
    /// </summary>
    private static CreateApplyProductPlanDto Plan(Stock stock, ApplyProductPlanStateEnum state, decimal n1 = 4) => new()
    {
        State = state, RequestOrganizationUnitId = Maintenance, RequestOrganizationUnitName = "Maintenance", BegPlanUseDate = new DateTime(2027, 1, 1),
        Items = [new() { ProductId = stock.P1, Num = n1 }, new() { ProductId = stock.P2, Num = 1.5m }]
    };

    [Fact]
    public async Task Demand_plans_are_drafted_submitted_got_listed_passed_rejected_withdrawn_and_deleted()
    {
        var stock = await _factory.RunAsync(sp => Stock.SeedAsync(sp));
        // A draft gets a code but starts no process.
        var draft = await Call<IApplyPlanAppService, ApplyProductPlanDto>(s => s.CreateAsync(Plan(stock, ApplyProductPlanStateEnum.Draft)));
        Assert.Equal((ApplyProductPlanStateEnum.Draft, null), (draft.State, draft.WorkflowTemplateInstanceId));
        Assert.StartsWith("XQ", draft.Code);

        // Updating with Audit submits the draft and changes P1's quantity from 4 to 6.
        var submitted = await Call<IApplyPlanAppService, ApplyProductPlanDto>(s => s.UpdateAsync(draft.Id, Plan(stock, ApplyProductPlanStateEnum.Audit, 6)));
        var got = await Call<IApplyPlanAppService, ApplyProductPlanDto>(s => s.GetDataByIdAsync(draft.Id));
        // The code stays the one given to the draft.
        Assert.Equal((ApplyProductPlanStateEnum.Audit, draft.Code), (got.State, got.Code));
        // Quantities are sorted before comparing, so item order does not matter: 1.5 and 6.
        Assert.Equal(new[] { 1.5m, 6m }, got.Items.Select(i => i.Num).Order());
        // Items are joined with their products. P2 is the seeded product named Grease.
        Assert.Equal("Grease", got.Items.Single(i => i.ProductId == stock.P2).Product.ProductName);
        await _factory.RunAsync(async sp =>
        {
            // The process started on submit carries the plan's business name, and the plan id as
            // its business id.
            Assert.Equal((ApplyPlanFlowableHelper.ApplyPlanBusinessName, draft.Id.ToString()), (Stock.Process(sp, submitted.WorkflowTemplateInstanceId).Input.BusinessName, Stock.Process(sp, submitted.WorkflowTemplateInstanceId).Input.BusinessId));
            // && binds tighter than ||, so this counts Apply records for P1 or for P2. Two are
            // expected, one per item of the submitted plan.
            Assert.Equal(2, await sp.GetRequiredService<IRepository<SparePartOperateRecord, Guid>>().CountAsync(x => x.ProductId == stock.P1 && x.InventoryOperateType == InventoryOperateTypeEnum.Apply || x.ProductId == stock.P2 && x.InventoryOperateType == InventoryOperateTypeEnum.Apply));
        });

        // Four more plans: three submitted at once and one draft, each sent down a different path.
        var rejected = await Call<IApplyPlanAppService, ApplyProductPlanDto>(s => s.CreateAsync(Plan(stock, ApplyProductPlanStateEnum.Audit)));
        var withdrawn = await Call<IApplyPlanAppService, ApplyProductPlanDto>(s => s.CreateAsync(Plan(stock, ApplyProductPlanStateEnum.Audit)));
        var dropped = await Call<IApplyPlanAppService, ApplyProductPlanDto>(s => s.CreateAsync(Plan(stock, ApplyProductPlanStateEnum.Draft)));
        var notPassed = await Call<IApplyPlanAppService, ApplyProductPlanDto>(s => s.CreateAsync(Plan(stock, ApplyProductPlanStateEnum.Audit)));
        // These callbacks pass, reject and decline by their end event names; both non-passing
        // names lead to Reject.
        await Call<IApplyPlanAppService>(s => s.WorkflowCallback(new ProcessCallbackRequestDto { BusinessId = draft.Id.ToString(), EndEventName = "审批通过" }));
        await Call<IApplyPlanAppService>(s => s.WorkflowCallback(new ProcessCallbackRequestDto { BusinessId = rejected.Id.ToString(), EndEventName = "审批驳回" }));
        await Call<IApplyPlanAppService>(s => s.WorkflowCallback(new ProcessCallbackRequestDto { BusinessId = notPassed.Id.ToString(), EndEventName = "审批不通过" }));
        await Call<IApplyPlanAppService>(s => s.CancelAsync(withdrawn.Id, new CancelRequestFormDto { Remark = "plan changed" }));
        // Only the draft is deleted.
        await Call<IApplyPlanAppService>(s => s.DeleteAsync(dropped.Id));

        // The keyword matches P2's name. Keeping only plans that hold this test's P1 leaves this
        // test's own four, since the deleted draft is gone.
        var page = await Call<IApplyPlanAppService, Volo.Abp.Application.Dtos.PagedResultDto<ApplyProductPlanDto>>(s => s.GetQueryByPageAsync(new GetApplyProductPlanDto { Keyword = "Grease", MaxResultCount = 100 }));
        var states = page.Items.Where(x => x.Items.Any(i => i.ProductId == stock.P1)).ToDictionary(x => x.Id, x => x.State);
        Assert.Equal(4, states.Count);
        // Two different end events both give Reject, and the withdrawn plan shows Cancelled.
        Assert.Equal((ApplyProductPlanStateEnum.Pass, ApplyProductPlanStateEnum.Reject, ApplyProductPlanStateEnum.Reject, ApplyProductPlanStateEnum.Cancelled), (states[draft.Id], states[rejected.Id], states[notPassed.Id], states[withdrawn.Id]));
        // Withdrawal also stops the plan's running process.
        Assert.False(await _factory.RunAsync(sp => Task.FromResult(Stock.Process(sp, withdrawn.WorkflowTemplateInstanceId).IsRunning)));
    }

    [Fact]
    public async Task Only_a_draft_plan_is_deleted_or_resubmitted_and_only_a_waiting_one_withdrawn()
    {
        var stock = await _factory.RunAsync(sp => Stock.SeedAsync(sp));
        // The plan is submitted at once, so it is in Audit when the refusals run.
        var plan = await Call<IApplyPlanAppService, ApplyProductPlanDto>(s => s.CreateAsync(Plan(stock, ApplyProductPlanStateEnum.Audit)));

        // Deleting in Audit is refused with this exact message.
        Assert.Equal("当前状态不能删除!", (await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IApplyPlanAppService>(s => s.DeleteAsync(plan.Id)))).Message);
        Assert.Equal("当前状态不能编辑！", (await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IApplyPlanAppService>(s => s.UpdateAsync(plan.Id, Plan(stock, ApplyProductPlanStateEnum.Audit))))).Message);
        // Editing is refused whatever state the update asks for, Audit or Draft.
        Assert.Equal("当前状态不能编辑！", (await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IApplyPlanAppService>(s => s.UpdateAsync(plan.Id, Plan(stock, ApplyProductPlanStateEnum.Draft))))).Message);
        // A callback with only the business id moves the plan to Pass, as read back below.
        await Call<IApplyPlanAppService>(s => s.WorkflowCallback(new ProcessCallbackRequestDto { BusinessId = plan.Id.ToString() }));
        // Once passed, the plan is no longer waiting and cannot be withdrawn.
        Assert.Equal("当前单据状态不支持撤销！", (await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IApplyPlanAppService>(s => s.CancelAsync(plan.Id, new CancelRequestFormDto())))).Message);
        Assert.Equal(ApplyProductPlanStateEnum.Pass, (await Call<IApplyPlanAppService, ApplyProductPlanDto>(s => s.GetDataByIdAsync(plan.Id))).State);
    }

    /// <summary>
    /// Total 300 matches the lines, 2 × 100 + 1 × 100. Product ids are random because purchase
    /// lines name products by text. One order line is attached.
    /// </summary>
    private static CreateUpdatePurchaseApplayDto Purchase(Guid department, PurchaseApplayEnum status, string name) => new()
    {
        ApplayName = name, Status = status, DepartmentId = department, DepartmentName = "Maintenance", TotalAmount = 300, BudgetAmount = 2000,
        Items = [new() { ProductId = Guid.NewGuid(), ProductName = "Filter", Num = 2, Price = 100 }, new() { ProductId = Guid.NewGuid(), ProductName = "Belt", Num = 1, Price = 100 }],
        Orders = [new() { BusinessNo = "WO-9", BusinessName = "Overhaul" }]
    };

    [Fact]
    public async Task Purchase_applications_with_a_budget_are_drafted_submitted_approved_withdrawn_docked_and_listed()
    {
        var department = Guid.NewGuid();
        var name = "Purchase " + department.ToString("N")[..6];
        // Saving twice for one department keeps both budgets, and the later one becomes current.
        var old = await Call<IPurchaseBudgetAppService, PurchaseBudgetDto>(s => s.SaveAsync(new CreateUpdatePurchaseBudgetDto { DepartmentId = department, BudgetAmount = 1000 }));
        var budget = await Call<IPurchaseBudgetAppService, PurchaseBudgetDto>(s => s.SaveAsync(new CreateUpdatePurchaseBudgetDto { DepartmentId = department, BudgetAmount = 2000 }));
        var budgets = await Call<IPurchaseBudgetAppService, Volo.Abp.Application.Dtos.PagedResultDto<PurchaseBudgetDto>>(s => s.GetDataAsync(new GetPurchaseBudgetDto { DepartmentId = department }));
        // Newest first: the current budget has status 1 and the older one status 0.
        Assert.Equal(new[] { (budget.Id, 1), (old.Id, 0) }, budgets.Items.Select(x => (x.Id, x.Status)));
        // Looked up by department id, this returns the department's current budget.
        var current = await Call<IPurchaseBudgetAppService, PurchaseBudgetDto>(s => s.GetByIdAsync(department));
        Assert.Equal((budget.Id, department), (current.Id, current.DepartmentId));

        // A draft gets an application number starting with "CG_".
        var draft = await Call<IPurchaseApplayAppService, PurchaseApplayDto>(s => s.CreateAsync(Purchase(department, PurchaseApplayEnum.编辑中, name)));
        Assert.StartsWith("CG_", draft.ApplayNo);
        // Updating to the waiting status submits the application and starts its process.
        await Call<IPurchaseApplayAppService, PurchaseApplayDto>(s => s.UpdateAsync(draft.Id, Purchase(department, PurchaseApplayEnum.待审批, name)));
        var submitted = await Call<IPurchaseApplayAppService, PurchaseApplayDto>(s => s.GetAsync(draft.Id));
        Assert.Equal((PurchaseApplayEnum.待审批, 2, 1), (submitted.Status, submitted.Items.Count, submitted.Orders.Count));
        // The started process carries the purchase business name.
        Assert.Equal(ApplyPlanFlowableHelper.PurchaseApplayBusinessName, await _factory.RunAsync(sp => Task.FromResult(Stock.Process(sp, submitted.WorkflowInstanceId).Input.BusinessName)));

        // The view list has one row per item, so the two items give two rows. Each row repeats the
        // application number and its order.
        var lines = await Call<IPurchaseApplayAppService, Volo.Abp.Application.Dtos.PagedResultDto<PurchaseApplayViewDto>>(s => s.GetViewListAsync(new GetPurchaseApplayViewDto { KeyWords = name }));
        Assert.Equal(2, lines.TotalCount);
        Assert.All(lines.Items, x => Assert.Equal((draft.ApplayNo, "WO-9"), (x.ApplayNo, x.Orders.Single().BusinessNo)));

        await Call<IPurchaseApplayAppService>(s => s.WorkflowCallback(new ProcessCallbackRequestDto { BusinessId = draft.Id.ToString(), EndEventName = "审批通过" }));
        // Approval adds the 300 total to the current budget's used amount.
        Assert.Equal(300m, (await Call<IPurchaseBudgetAppService, PurchaseBudgetDto>(s => s.GetAsync(budget.Id))).UsedAmount);

        var withdrawn = await Call<IPurchaseApplayAppService, PurchaseApplayDto>(s => s.CreateAsync(Purchase(department, PurchaseApplayEnum.待审批, name)));
        // Re-read so that the process check at the end uses the stored instance id.
        withdrawn = await Call<IPurchaseApplayAppService, PurchaseApplayDto>(s => s.GetAsync(withdrawn.Id));
        await Call<IPurchaseApplayAppService>(s => s.CancelAsync(withdrawn.Id, new CancelRequestFormDto { Remark = "too dear" }));
        // Docking the approved application records its dock number.
        await Call<IPurchaseApplayAppService>(s => s.DockEventCallback(new DockEventCallbackDto { ApplayId = draft.Id, DockNo = "PO-17" }));
        var dropped = await Call<IPurchaseApplayAppService, PurchaseApplayDto>(s => s.CreateAsync(Purchase(department, PurchaseApplayEnum.编辑中, name)));
        // A draft can be deleted and is then no longer listed.
        await Call<IPurchaseApplayAppService>(s => s.DeleteAsync(dropped.Id));

        var listed = await Call<IPurchaseApplayAppService, Volo.Abp.Application.Dtos.PagedResultDto<PurchaseApplayDto>>(s => s.GetListAsync(new GetPurchaseApplayDto { DepartmentId = department }));
        // Newest first: the withdrawn application with no dock number, then the approved one
        // docked as PO-17. The deleted draft is gone.
        Assert.Equal(new[] { (PurchaseApplayEnum.已作废, (string)null), (PurchaseApplayEnum.已审批, "PO-17") }, listed.Items.Select(x => (x.Status, x.DockNo)));
        // Withdrawing the application also stops its process.
        Assert.False(await _factory.RunAsync(sp => Task.FromResult(Stock.Process(sp, withdrawn.WorkflowInstanceId).IsRunning)));
    }

    [Fact]
    public async Task An_approval_past_the_budget_uses_the_budget_up_to_its_amount()
    {
        var department = Guid.NewGuid();
        // The budget of 200 is below the application's total of 300.
        var budget = await Call<IPurchaseBudgetAppService, PurchaseBudgetDto>(s => s.SaveAsync(new CreateUpdatePurchaseBudgetDto { DepartmentId = department, BudgetAmount = 200 }));
        var applay = await Call<IPurchaseApplayAppService, PurchaseApplayDto>(s => s.CreateAsync(Purchase(department, PurchaseApplayEnum.待审批, "P")));
        await Call<IPurchaseApplayAppService>(s => s.WorkflowCallback(new ProcessCallbackRequestDto { BusinessId = applay.Id.ToString(), EndEventName = "审批通过" }));
        // Usage stops at the budget's amount: 200, not 300.
        Assert.Equal(200m, (await Call<IPurchaseBudgetAppService, PurchaseBudgetDto>(s => s.GetAsync(budget.Id))).UsedAmount);
    }

    [Fact]
    public async Task A_submitted_purchase_application_is_neither_edited_nor_deleted_and_an_empty_one_is_refused()
    {
        var department = Guid.NewGuid();
        // Created straight into the waiting status, so both edit and delete are refused.
        var applay = await Call<IPurchaseApplayAppService, PurchaseApplayDto>(s => s.CreateAsync(Purchase(department, PurchaseApplayEnum.待审批, "P")));
        Assert.Equal("当前状态不能编辑!", (await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IPurchaseApplayAppService>(s => s.UpdateAsync(applay.Id, Purchase(department, PurchaseApplayEnum.编辑中, "P"))))).Message);
        Assert.Equal("当前状态不能删除!", (await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IPurchaseApplayAppService>(s => s.DeleteAsync(applay.Id)))).Message);
        var empty = Purchase(department, PurchaseApplayEnum.编辑中, "P");
        // Clearing the lines leaves no items, which creation refuses.
        empty.Items.Clear();
        Assert.Equal("物料不能为空!", (await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IPurchaseApplayAppService>(s => s.CreateAsync(empty)))).Message);
    }

    /// <summary>
    /// Status 0 is the draft state that allows editing; the test further down sets 1 to block it.
    /// </summary>
    private static CreateUpdateReceiveApplayDto Receive(string name, string businessNo) => new()
    {
        ApplayName = name, BusinessNo = businessNo, DepartmentId = Maintenance, Status = 0,
        Items = [new() { ProductId = Guid.NewGuid(), ProductName = "Filter", ApplayNumber = 2 }, new() { ProductId = Guid.NewGuid(), ProductName = "Belt", ApplayNumber = 1 }]
    };

    [Fact]
    public async Task Receive_records_are_created_edited_saved_in_batch_and_listed()
    {
        var name = "Receive " + Guid.NewGuid().ToString("N")[..6];
        // New receive records get a number starting with "WLSL_".
        var created = await Call<IReceiveApplayAppService, ReceiveApplayDto>(s => s.CreateAsync(Receive(name, "WO-1")));
        Assert.StartsWith("WLSL_", created.ApplayNo);
        // The edited name still contains the search name, and one of its two items is removed.
        var edited = Receive(name + " edited", "WO-1");
        edited.Items.RemoveAt(1);
        await Call<IReceiveApplayAppService, ReceiveApplayDto>(s => s.UpdateAsync(created.Id, edited));
        var batch = new List<CreateUpdateReceiveApplayDto> { Receive(name, "WO-2"), Receive(name, "WO-3") };
        // A null status saved in a batch comes back as 0, as the listing shows.
        batch.ForEach(x => x.Status = null);
        await Call<IReceiveApplayAppService>(s => s.SaveBatchAsync(batch));

        var listed = await Call<IReceiveApplayAppService, Volo.Abp.Application.Dtos.PagedResultDto<ReceiveApplayDto>>(s => s.GetListAsync(new GetReceiveApplayDto { KeyWords = name, MaxResultCount = 10 }));
        // Sorted by business number: the edited record has 1 item, and each batch record has 2.
        Assert.Equal(new[] { ("WO-1", 1), ("WO-2", 2), ("WO-3", 2) }, listed.Items.Select(x => (x.BusinessNo, x.Items.Count)).Order());
        Assert.All(listed.Items, x => Assert.Equal(0, x.Status));
        // The two batch records get numbers ending in "_1" and "_2".
        Assert.Equal(new[] { "_1", "_2" }, listed.Items.Where(x => x.BusinessNo != "WO-1").Select(x => x.ApplayNo[^2..]).Order());
        // The creator name is the acting test user's name.
        Assert.Equal("WangLi", listed.Items.Single(x => x.BusinessNo == "WO-1").CreatorName);
    }

    [Fact]
    public async Task A_receive_record_past_its_draft_is_not_edited()
    {
        var sent = Receive("Sent", "WO-4");
        // Status 1 puts the record past its draft, so the update below is refused.
        sent.Status = 1;
        var created = await Call<IReceiveApplayAppService, ReceiveApplayDto>(s => s.CreateAsync(sent));
        Assert.Equal("当前状态不能编辑!", (await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IReceiveApplayAppService>(s => s.UpdateAsync(created.Id, Receive("Sent 2", "WO-4"))))).Message);
        // The refused update leaves the saved name unchanged.
        Assert.Equal("Sent", (await Call<IReceiveApplayAppService, ReceiveApplayDto>(s => s.GetAsync(created.Id))).ApplayName);
    }
}
