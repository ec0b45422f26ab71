/*
 * Contract for stock statistics. Room and area figures come back as StoreRoomStatisticsDto lists,
 * either for one room chosen by code or for all rooms. Day figures are split per operate type, and
 * month and daily in/out figures come as flat lists.
 */
using System.Threading.Tasks;
using Jalrinix.SparePart.Inventories.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Inventories;

/// <summary>Room, area, day and month statistics of the stock and its movements.</summary>
public interface IInventoryStatisticsAppService : IApplicationService
{
    Task<ListResultDto<StoreRoomStatisticsDto>> GetRoomStatisticsAsync(GetStoreRoomStatisticsRequestDto input);
    Task<InventorySDto> GetDayStatisticsAsync(InventoryDayRequestDto input);
    Task<ListResultDto<StoreRoomStatisticsDto>> GetRoomStatisticsAllAsync(GetAllStoreRoomStatisticsRequestDto input);
    Task<ListResultDto<StoreRoomStockMonthStatisticsDto>> GetRoomStockAsync(StoreRoomStockMonthStatisticsRequestDto input);
    Task<ListResultDto<StoreRoomInAndOutStoreDto>> GetStoreRoomInAndOutStoreStatisticsAsync(GetStoreRoomInAndOutStoreStatisticsRequestDto input);
}
