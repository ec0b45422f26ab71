using System;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.Products;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Store;

/// <summary>The window in which stock expires: each takes in what has expired already.</summary>
public enum ExpiredTypeEnum
{
    /// <summary>No date filter.</summary>
    All = 0,
    /// <summary>Expired by now.</summary>
    Today = 1,
    /// <summary>Expiring within seven days.</summary>
    OneWeek = 2,
    /// <summary>Expiring within a month.</summary>
    OneMonth = 3,
}

public class QueryExpiredProductDto : PagedResultRequestDto
{
    /// <summary>Part of the product's name or code.</summary>
    public string Keyword { get; set; }
    public Guid? RoomId { get; set; }
    public ExpiredTypeEnum ExpiredType { get; set; }
}

public interface IExpiredProductAppService : IApplicationService
{
    Task<PagedResultDto<ProductSkuDto>> GetListAsync(QueryExpiredProductDto param);
}
