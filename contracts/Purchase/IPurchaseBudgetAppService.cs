/*
 * Declares the budget service: ABP CRUD over PurchaseBudgetDto keyed by Guid, plus SaveAsync,
 * which takes the create/update input without an id, a paged GetDataAsync over the same filter as
 * the CRUD list, and GetByIdAsync.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePart.Purchase.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Purchase;

public interface IPurchaseBudgetAppService : ICrudAppService<PurchaseBudgetDto, Guid, GetPurchaseBudgetDto, CreateUpdatePurchaseBudgetDto, CreateUpdatePurchaseBudgetDto>
{
    Task<PurchaseBudgetDto> SaveAsync(CreateUpdatePurchaseBudgetDto input);
    Task<PagedResultDto<PurchaseBudgetDto>> GetDataAsync(GetPurchaseBudgetDto input);
    Task<PurchaseBudgetDto> GetByIdAsync(Guid id);
}
