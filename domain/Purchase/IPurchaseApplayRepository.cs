using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Purchase;

/// <summary>Purchase applications; a read with details brings their items and businesses.</summary>
public interface IPurchaseApplayRepository : IRepository<PurchaseApplay, Guid>
{
}
