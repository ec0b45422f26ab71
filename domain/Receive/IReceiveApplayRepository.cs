using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Receive;

/// <summary>Receive-apply records; a read with details brings their items.</summary>
public interface IReceiveApplayRepository : IRepository<ReceiveApplay, Guid>
{
}
