using System;
using SparePart.Core;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.StoreAmends.Dtos;

/// <summary>Filter of the amendment list.</summary>
public class GetAmendFormDto : PagedAndSortedResultRequestDto
{
    public StoreAmendTypeEnum? AmendType { get; set; }
    public Guid? InOutFormId { get; set; }
    public string Title { get; set; }
    public string Batch { get; set; }
    /// <summary>Part of the title, the operator's name or the batch.</summary>
    public string KeyWords { get; set; }
}
