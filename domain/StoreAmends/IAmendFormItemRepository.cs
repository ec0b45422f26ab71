/*
 * Repository of stock amendment lines, keyed by Guid, with only standard operations.
 */
using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.StoreAmends;

public interface IAmendFormItemRepository : IRepository<AmendFormItem, Guid>
{
}
