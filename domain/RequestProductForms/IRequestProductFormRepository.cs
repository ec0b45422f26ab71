using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.RequestProductForms;

/// <summary>Request forms (read with their items), and their items with form and product for the statistics.</summary>
public interface IRequestProductFormRepository : IRepository<RequestProductFormEntity, Guid>
{
    /// <summary>
    /// A page of items. <paramref name="filter"/> matches part of the product's name or code or of the form's title or
    /// code; the dates bound the form's planned use time; <paramref name="sorting"/> names members of
    /// <see cref="RequestProductFormItemWithDetails"/> (default: newest form first).
    /// </summary>
    Task<List<RequestProductFormItemWithDetails>> GetRequestFormItemListAsync(
        string filter, Guid? requestProductFormId, Guid? productId, int? businessType,
        DateTime? planUseBeginTime, DateTime? planUseEndTime,
        string sorting, int skipCount, int maxResultCount);

    /// <summary>How many items <see cref="GetRequestFormItemListAsync"/> finds with the same conditions.</summary>
    Task<long> GetRequestFormItemCountAsync(
        string filter, Guid? requestProductFormId, Guid? productId, int? businessType,
        DateTime? planUseBeginTime, DateTime? planUseEndTime);
}
