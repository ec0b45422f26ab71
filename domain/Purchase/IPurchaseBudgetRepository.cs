/*
 * Repository of purchase budgets; it adds nothing to the generic repository.
 */
using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Purchase;

public interface IPurchaseBudgetRepository : IRepository<PurchaseBudget, Guid>
{
}
