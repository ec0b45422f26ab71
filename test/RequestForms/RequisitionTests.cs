/*
 * Drives the requisition application service with workflow approval on, and checks how stock
 * locks, form states and workflow instances change as forms are created, approved, rejected,
 * withdrawn or refused. Most calls go through InTenant, which runs each action in a fresh scope
 * under the test's own tenant, so each step sees only what earlier steps saved, as separate
 * requests would. The batch and HTTP tests use the factory's RunAsync and clients directly. Seeded
 * stock starts at 10 and 5 pieces, so the lock pairs asserted below are sums of the requested
 * counts still held.
 */
using System.Net;
using System.Net.Http.Json;
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.SparePart.AbpFlowable;
using Jalrinix.SparePart.Purchase.Dtos;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.RequestProductForms.AbpFlowable.Dtos;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.SparePartOperateRecords;
using Microsoft.Extensions.DependencyInjection;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.SparePart.RequestForms;

/// <summary>Requisitions (and their batches) with approval on: stock locks, workflow, callbacks, refusals.</summary>
public class RequisitionTests : IClassFixture<FlowableSparePartFactory>
{
    /// <summary>
    /// A fixed organisation unit id, sent as the requesting unit and expected back as the workflow
    /// input's unit.
    /// </summary>
    private static readonly Guid Maintenance = Guid.Parse("5a1d0c6e-0000-4000-8000-000000000001");
    private readonly FlowableSparePartFactory _factory;
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets a new tenant and the
    /// tenant-filtered lists see only that test's forms.
    /// </summary>
    private readonly Guid _tenant = Guid.NewGuid();
    public RequisitionTests(FlowableSparePartFactory factory) { _factory = factory; }

    /// <summary>Runs in the test's tenant (the requisition list asks for one).</summary>
    private Task<T> InTenant<T>(Func<IServiceProvider, Task<T>> action) => _factory.RunAsync(async sp =>
    {
        // Change returns a disposable that restores the previous tenant, so the tenant is current
        // only for this action.
        using (sp.GetRequiredService<ICurrentTenant>().Change(_tenant))
        {
            var result = await action(sp);
            // The factory completes its unit of work only after this using has restored the
            // previous tenant, so saving here is what lets the writes happen under the test's
            // tenant.
            await sp.GetRequiredService<IUnitOfWorkManager>().Current.SaveChangesAsync(); // while the tenant is current
            return result;
        }
    });

    /// <summary>
    /// The service is resolved inside the tenant scope; the non-generic overload returns a dummy
    /// true so void calls can share InTenant.
    /// </summary>
    private Task<T> Forms<T>(Func<RequestFromAppService, Task<T>> call) => InTenant(sp => call(sp.GetRequiredService<RequestFromAppService>()));
    private Task Forms(Func<RequestFromAppService, Task> call) => InTenant(async sp => { await call(sp.GetRequiredService<RequestFromAppService>()); return true; });

    /// <summary>
    /// A two-line requisition for the seeded room: n1 pieces of the first product and n2 of the
    /// second.
    /// </summary>
    private static CreateRequestFormDto Request(Stock stock, int n1, int n2) => new()
    {
        ProcessDefinitionKey = "requisition", RoomId = stock.RoomId, RequestOrganizationUnitId = Maintenance, UserPlace = "Line 2",
        Items = [new() { ProductId = stock.P1, Num = n1 }, new() { ProductId = stock.P2, Num = n2 }]
    };

    [Fact]
    public async Task Requisition_locks_stock_starts_its_approval_is_listed_approved_with_adjusted_counts_and_withdrawn()
    {
        // Requesting 3 and 2 stays within the stock of 10 and 5, so creation succeeds and locks
        // exactly those counts.
        var stock = await InTenant(sp => Stock.SeedAsync(sp));
        var id = await Forms(s => s.RequestFormAddAsync(Request(stock, 3, 2)));

        await InTenant(async sp =>
        {
            Assert.Equal((3m, 2m), await stock.LocksAsync(sp));
            var records = await sp.GetRequiredService<IRepository<SparePartOperateRecord, Guid>>().GetListAsync(x => x.ProductId == stock.P1 || x.ProductId == stock.P2);
            // Creating the form writes one Reduce operation record per line, 3 and 2; they are
            // sorted because the records come back in no fixed order.
            Assert.Equal(new[] { 2m, 3m }, records.Where(x => x.InventoryOperateType == InventoryOperateTypeEnum.Reduce).Select(x => x.Count).Order());
            var form = await sp.GetRequiredService<IRequestProductFormRepository>().GetAsync(id);
            // The workflow instance started for the form carries the form's business name, its id
            // as text and the requesting unit, and is still running.
            var process = Stock.Process(sp, form.WorkflowTemplateInstanceId);
            Assert.Equal((AbpFlowableHelper.RequestFormBusinessName, id.ToString(), Maintenance, true),
                (process.Input.BusinessName, process.Input.BusinessId, process.Input.OrganizationUnitId, process.IsRunning));
            return true;
        });

        var got = await Forms(s => s.GetRequestFormAsync(id));
        Assert.Equal((RequestProductFormStateEnum.待审批, "Room", 2), (got.State, got.RoomName, got.Items.Count));
        Assert.StartsWith("LY", got.Code);
        Assert.Equal("Grease", got.Items.Single(i => i.ProductId == stock.P2).Product.ProductName);
        // The keyword matches the second product's name and the States filter admits the new form;
        // in a fresh tenant only this form can match.
        var listed = await Forms(s => s.GetRequestFormListAsync(new QueryRequestFormDto { TenantId = _tenant, Keyword = "Grease", States = "0,1" }));
        Assert.Equal(id, Assert.Single(listed.Items).Id);
        var items = await Forms(s => s.GetRequestFormItemListAsync(new QueryRequestFormItemDto { Filter = "Grease", MaxResultCount = 10 }));
        Assert.Equal((1, id), ((int)items.TotalCount, items.Items.Single().RequestProductFormDto.Id));

        // The approvers settled on 1 piece of the first product.
        await Forms(s => s.WorkflowCallback(new ProcessCallbackRequestDto
        {
            BusinessId = id.ToString(), EndEventName = "审批通过",
            ExtraProperties = { ["ProductCounts"] = new List<WorkflowCallbackProductCountInfoDto> { new() { ProductId = stock.P1, Count = 1 } } }
        }));
        // The callback rewrote the first line to the settled 1, while the second line, absent from
        // ProductCounts, kept its 2.
        got = await Forms(s => s.GetRequestFormAsync(id));
        Assert.Equal((RequestProductFormStateEnum.已领用, 1, 2), (got.State, got.Items.Single(i => i.ProductId == stock.P1).Num, got.Items.Single(i => i.ProductId == stock.P2).Num));

        // A second form of 1 and 1 is withdrawn at once with a remark.
        var other = await Forms(s => s.RequestFormAddAsync(Request(stock, 1, 1)));
        await Forms(s => s.CancelAsync(other, new CancelRequestFormDto { Remark = "no longer needed" }));
        await InTenant(async sp =>
        {
            var form = await sp.GetRequiredService<IRequestProductFormRepository>().GetAsync(other);
            Assert.Equal((RequestProductFormStateEnum.已撤销, "no longer needed"), (form.State, form.CancelRemark));
            // Withdrawal stops the form's running workflow instance and uses the remark as its
            // stop reason.
            Assert.Equal((false, "no longer needed"), (Stock.Process(sp, form.WorkflowTemplateInstanceId).IsRunning, Stock.Process(sp, form.WorkflowTemplateInstanceId).StopReason));
            // Releasing exactly the withdrawn form's 1 and 1 brings the locks back to the 3 and 2
            // held before it.
            Assert.Equal((3m, 2m), await stock.LocksAsync(sp)); // the withdrawn form's lock is released
            return true;
        });
    }

    [Fact]
    public async Task The_tenant_user_lists_the_requisitions_it_makes_over_http()
    {
        // Seeding runs under the tenant user's principal, the same user whose client then creates
        // and lists the form.
        var stock = await _factory.RunAsync(sp => Stock.SeedAsync(sp), SparePartFactory.TenantUserId);
        var client = _factory.ClientFor(SparePartFactory.TenantUserId);
        // The factory's client sends the user's id as its bearer token.
        var id = await (await client.PostAsJsonAsync("api/app/request-from/request-form-add", Request(stock, 1, 1))).Content.ReadFromJsonAsync<Guid>();
        var listed = await client.GetFromJsonAsync<Volo.Abp.Application.Dtos.PagedResultDto<RequestFormDto>>($"api/app/request-from/request-form-list?RoomId={stock.RoomId}");
        Assert.Equal(id, Assert.Single(listed.Items).Id);
    }

    [Fact]
    public async Task Batch_requisitions_lock_the_stock_taken_and_the_dock_callback_numbers_a_form()
    {
        // Unlike the InTenant tests, this seeding and the batch call run through the factory with
        // no tenant change.
        var stock = await _factory.RunAsync(sp => Stock.SeedAsync(sp));
        var batch = new List<CreateReceiveApplayDto>
        {
            new() { RoomId = stock.RoomId, DepartmentId = Maintenance, BusinessNo = "WO-1", Items = [new() { ProductId = stock.P1, ApplayNumber = 2 }, new() { ProductId = stock.P2, ApplayNumber = 1 }] },
            new() { RoomId = stock.RoomId, DepartmentId = Maintenance, BusinessNo = "WO-2", Items = [new() { ProductId = stock.P1, ApplayNumber = 3 }] }
        };
        // WO-1 asks 2 and 1 and WO-2 asks 3 of the first product, so the locks total 2+3=5 and 1.
        await _factory.RunAsync(sp => sp.GetRequiredService<RequestFromAppService>().BatchReceiveApplayAsync(batch));

        var forms = await _factory.RunAsync(async sp =>
        {
            Assert.Equal((5m, 1m), await stock.LocksAsync(sp));
            return await sp.GetRequiredService<IRequestProductFormRepository>().GetListAsync(x => x.RoomId == stock.RoomId);
        });
        Assert.Equal(new[] { "WO-1", "WO-2" }, forms.Select(x => x.BusinessNo).Order());
        // Batch forms do not wait for approval: each is stored as 已领用.
        Assert.All(forms, x => Assert.Equal(RequestProductFormStateEnum.已领用, x.State));

        var wo1 = forms.Single(x => x.BusinessNo == "WO-1").Id;
        // The admin's call stores ERP-778 on the WO-1 form.
        var answer = await _factory.ClientFor(SparePartFactory.AdminId).PostAsJsonAsync("/api/app/request-from/dock-event-callback", new DockEventCallbackDto { ApplayId = wo1, DockNo = "ERP-778" });
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        // The anonymous client sends no Authorization header and gets 401, so ERP-000 is never
        // stored.
        answer = await _factory.ClientFor(null).PostAsJsonAsync("/api/app/request-from/dock-event-callback", new DockEventCallbackDto { ApplayId = wo1, DockNo = "ERP-000" });
        Assert.Equal(HttpStatusCode.Unauthorized, answer.StatusCode);
        Assert.Equal("ERP-778", (await _factory.RunAsync(sp => sp.GetRequiredService<IRequestProductFormRepository>().GetAsync(wo1))).DockNo);
    }

    [Fact]
    public async Task A_rejected_requisition_unlocks_its_stock()
    {
        var stock = await InTenant(sp => Stock.SeedAsync(sp));
        var id = await Forms(s => s.RequestFormAddAsync(Request(stock, 3, 2)));
        // A rejecting end event moves the form to 已驳回 and releases its locks of 3 and 2 back to
        // zero.
        await Forms(s => s.WorkflowCallback(new ProcessCallbackRequestDto { BusinessId = id.ToString(), EndEventName = "审批驳回" }));

        Assert.Equal(RequestProductFormStateEnum.已驳回, (await Forms(s => s.GetRequestFormAsync(id))).State);
        Assert.Equal((0m, 0m), await InTenant(sp => stock.LocksAsync(sp)));
    }

    [Fact]
    public async Task Requisitions_asking_zero_or_more_than_is_available_are_refused_and_lock_nothing()
    {
        var stock = await InTenant(sp => Stock.SeedAsync(sp));
        // Lines of 4 and 0: the zero line refuses the whole form, although 4 alone would fit.
        Assert.Equal("申领数量不能为零！", (await Assert.ThrowsAsync<UserFriendlyException>(() => Forms(s => s.RequestFormAddAsync(Request(stock, 4, 0))))).Message);
        // 6 pieces of the second product exceed its 5, so the message names that product.
        Assert.Equal("Grease-可用库存数量不足!", (await Assert.ThrowsAsync<UserFriendlyException>(() => Forms(s => s.RequestFormAddAsync(Request(stock, 1, 6))))).Message);
        // Two batch forms each ask 3 of the 5-piece product; each fits alone, but together 6
        // exceed it.
        var batch = Enumerable.Range(0, 2).Select(_ => new CreateReceiveApplayDto { RoomId = stock.RoomId, Items = [new() { ProductId = stock.P2, ApplayNumber = 3 }] }).ToList();
        Assert.Equal("Grease-可用库存数量不足!", (await Assert.ThrowsAsync<UserFriendlyException>(() => Forms(s => s.BatchReceiveApplayAsync(batch)))).Message);

        // The refused calls leave no lock and no form behind, so the batch's first form is not
        // kept either.
        Assert.Equal((0m, 0m), await InTenant(sp => stock.LocksAsync(sp)));
        Assert.Equal(0, await InTenant(sp => sp.GetRequiredService<IRequestProductFormRepository>().CountAsync(x => x.RoomId == stock.RoomId)));
    }

    [Fact]
    public async Task A_taken_requisition_cannot_be_withdrawn_nor_changed_by_a_late_callback_and_the_list_needs_a_tenant()
    {
        var stock = await InTenant(sp => Stock.SeedAsync(sp));
        var id = await Forms(s => s.RequestFormAddAsync(Request(stock, 1, 1)));
        // An approval without ProductCounts keeps both lines at 1.
        await Forms(s => s.WorkflowCallback(new ProcessCallbackRequestDto { BusinessId = id.ToString(), EndEventName = "审批通过" }));

        var refused = await Assert.ThrowsAsync<UserFriendlyException>(() => Forms(s => s.CancelAsync(id, new CancelRequestFormDto())));
        Assert.Equal("当前单据状态不支持撤销！", refused.Message);
        // A rejection arriving after approval is ignored: the state stays 已领用 and the locks of 1
        // and 1 stay held.
        await Forms(s => s.WorkflowCallback(new ProcessCallbackRequestDto { BusinessId = id.ToString(), EndEventName = "审批驳回" }));
        Assert.Equal(RequestProductFormStateEnum.已领用, (await Forms(s => s.GetRequestFormAsync(id))).State);
        Assert.Equal((1m, 1m), await InTenant(sp => stock.LocksAsync(sp)));

        // The admin's HTTP call runs with no tenant, and the list answers 403 with the message
        // checked below.
        var answer = await _factory.ClientFor(SparePartFactory.AdminId).GetAsync("/api/app/request-from/request-form-list");
        Assert.Equal(HttpStatusCode.Forbidden, answer.StatusCode);
        Assert.Contains("请选择租户信息!", await answer.Content.ReadAsStringAsync());
    }
}
