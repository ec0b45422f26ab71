/*
 * Builds a store-room view in two queries: the room with its administrators, then the room's
 * areas, merged into one DTO.
 */
using Jalrinix.SparePart.Store;
using SparePart.Core;

namespace Jalrinix.SparePart.Stores;

public class StoreRoomLookupAppService: Jalrinix.SparePart.SparePartAppService,IStoreRoomLookupAppService
{
    private readonly IRepository<StoreRoom,Guid> _storeRoomRepository;
    private readonly IRepository<StoreRoomArea,Guid> _storeRoomAreaRepository;

    
    public StoreRoomLookupAppService(
          IRepository<StoreRoom, Guid> storeRoomRepository,
          IRepository<StoreRoomArea,Guid> storeRoomAreaRepository)
    {
        _storeRoomRepository = storeRoomRepository;
        _storeRoomAreaRepository = storeRoomAreaRepository;
    }

    public async Task<StoreRoomDto> FindAsync(Guid roomId)
    {
        var dbSet = await _storeRoomRepository.WithDetailsAsync(x=>x.StoreRoomAdministrators);
        // SingleAsync throws when no room has this id, so a missing roomId surfaces as an
        // exception rather than null.
        var room = await AsyncExecuter.SingleAsync(dbSet.Where(x => x.Id == roomId));
        var roomDto = ObjectMapper.Map<StoreRoom, StoreRoomDto>(room);

        // Areas are matched by RoomId and loaded with details included.
        var areas = await _storeRoomAreaRepository.GetListAsync(x => x.RoomId == roomId, true);

        roomDto.Areas = ObjectMapper.Map<List<StoreRoomArea>, List<StoreAreaDto>>(areas);
        
        return roomDto;
    }
}
