using System;
using System.Threading.Tasks;
using Jalrinix.SparePart.Store;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Stores;

/// <summary>Looks up one store room with its administrators and areas.</summary>
public interface IStoreRoomLookupAppService : IApplicationService
{
    Task<StoreRoomDto> FindAsync(Guid roomId);
}
