/*
 * Repository of stock amendment forms, keyed by Guid, with only standard operations.
 */
using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.StoreAmends;

public interface IAmendFormRepository : IRepository<AmendForm, Guid>
{
}
