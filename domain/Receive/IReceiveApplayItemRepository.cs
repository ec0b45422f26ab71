/*
 * Repository of receive-apply lines, keyed by Guid, with only standard operations.
 */
using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Receive;

public interface IReceiveApplayItemRepository : IRepository<ReceiveApplayItem, Guid>
{
}
