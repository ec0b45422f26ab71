/*
 * Looks up one store room by id and returns it as a DTO with its administrators and its areas. The
 * room and its administrators come from one query. The areas come from a second query keyed by the
 * same id and are mapped onto the DTO's Areas list.
 */
using AutoMapper;
using Jalrinix.SparePart.Stores;
using Jalrinix.SparePart.StoreRoomAreas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.StoreRooms
{
    public class StoreRoomLookupAppService : SparePartAppService, IStoreRoomLookupAppService
    {
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
        public StoreRoomLookupAppService(
            IRepository<StoreRoom, Guid> storeRoomRepository,
            IRepository<StoreRoomArea, Guid> storeRoomAreaRepository)
        {
            _storeRoomRepository = storeRoomRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
        }

        public async Task<Store.StoreRoomDto> FindAsync(Guid roomId)
        {
            var queryable = await _storeRoomRepository.WithDetailsAsync(x => x.StoreRoomAdministrators);

            // SingleAsync throws if no room has this id, so a missing room surfaces as an
            // exception rather than a null DTO.
            var result = await AsyncExecuter.SingleAsync(queryable.Where(x => x.Id == roomId));
            var roomDto = ObjectMapper.Map<StoreRoom, Store.StoreRoomDto>(result);

            // An empty list is returned when the room has no areas, so Areas becomes an empty list
            // rather than null.
            var areas = await _storeRoomAreaRepository.GetListAsync(x => x.RoomId == roomId, true);

            roomDto.Areas = ObjectMapper.Map<List<StoreRoomArea>, List<Store.StoreAreaDto>>(areas);

            return roomDto;
        }
    }
}
