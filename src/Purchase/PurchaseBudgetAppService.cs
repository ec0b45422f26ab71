/*
 * Keeps purchase budgets per department, where the record with Status 1 is the department's
 * current budget. Saving a budget inserts it as current and sets Status 0 on the department's
 * previously current record, if any. Listing filters by an optional department, counts, sorts and
 * pages in the database. Lookup by id returns a department's current budget.
 */
using AutoMapper.Internal.Mappers;
using Jalrinix.SparePart.Purchase.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Purchase
{
    /// <summary>
    /// With remote service disabled, ABP does not expose this class as an automatic API controller;
    /// callers also need an authenticated user.
    /// </summary>
    [Volo.Abp.RemoteService(IsEnabled = false)]
    [Authorize]
    public class PurchaseBudgetAppService : CrudAppService<PurchaseBudget, PurchaseBudgetDto, Guid, GetPurchaseBudgetDto, CreateUpdatePurchaseBudgetDto, CreateUpdatePurchaseBudgetDto>, IPurchaseBudgetAppService
    {
        private readonly IPurchaseBudgetRepository _repository;
        public PurchaseBudgetAppService(IPurchaseBudgetRepository repository) : base(repository)
        {
            _repository = repository;
        }
        //采购预算新建----建立一个新记录之后,把同部门之前的当前预算的状态改为0。
        public async Task<PurchaseBudgetDto> SaveAsync(CreateUpdatePurchaseBudgetDto input)
        {
            // Every budget is loaded into memory and filtered there, so this cost grows with the
            // whole table.
            var budgets = await _repository.GetListAsync();
                
            // If several Status 1 records exist for the department, only the first one found is
            // retired.
            var entity = budgets.FirstOrDefault(s => s.DepartmentId == input.DepartmentId && s.Status == 1);
            if(entity == null ) 
            {
                entity = ObjectMapper.Map<CreateUpdatePurchaseBudgetDto, PurchaseBudget>(input);
                entity.Status = 1;
                // Surname and name are joined with no separator.
                entity.CreatorName = CurrentUser.SurName + CurrentUser.Name;
                await _repository.InsertAsync(entity);
                return ObjectMapper.Map<PurchaseBudget, PurchaseBudgetDto>(entity);
            }
            // The new current record is inserted first; the old record's Status is set to 0 only
            // afterwards.
            var newEntity = ObjectMapper.Map<CreateUpdatePurchaseBudgetDto, PurchaseBudget>(input);
            newEntity.Status = 1;
            newEntity.CreatorName = CurrentUser.SurName + CurrentUser.Name;
            await _repository.InsertAsync(newEntity);
            entity.Status = 0;
            await _repository.UpdateAsync(entity);
            return ObjectMapper.Map<PurchaseBudget, PurchaseBudgetDto>(newEntity);
        }
        //采购预算明细列表
        public async Task<PagedResultDto<PurchaseBudgetDto>> GetDataAsync(GetPurchaseBudgetDto input)
        {
            var queryable = await _repository.GetQueryableAsync();
            var query = queryable
                .WhereIf(input.DepartmentId.HasValue, x => x.DepartmentId == input.DepartmentId);
            // The count is taken before paging, so TotalCount covers every filtered row rather
            // than one page.
            var count = await query.CountAsync();
            // Within each department the newest records come first; SkipCount 20 with
            // MaxResultCount 10 returns rows 21 to 30.
            var data = await query
                .OrderBy(s => s.DepartmentId)
                .ThenByDescending(s => s.CreationTime)
                .PageBy(input.SkipCount, input.MaxResultCount)
                .ToListAsync();
            var entityDto = ObjectMapper.Map<List<PurchaseBudget>, List<PurchaseBudgetDto>>(data);
            return new PagedResultDto<PurchaseBudgetDto>()
            {
                TotalCount = count,                 
                Items = entityDto,
            };
        }
        public async Task<PurchaseBudgetDto> GetByIdAsync(Guid id)
        {
            // The id is matched against DepartmentId, not the budget's own key: the department's
            // current budget (Status 1) is returned.
            var entity = (await _repository.GetListAsync()).FirstOrDefault(s => s.DepartmentId == id && s.Status == 1);
            // The entity is null when the department has no Status 1 budget.
            return ObjectMapper.Map<PurchaseBudget, PurchaseBudgetDto>(entity);
        }
    }
}
