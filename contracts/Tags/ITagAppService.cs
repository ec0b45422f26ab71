/*
 * Standard paged and sorted CRUD for tags, with one input type serving both create and update.
 */
using System;
using Jalrinix.SparePart.Tags.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Tags;

public interface ITagAppService : ICrudAppService<TagDto, Guid, PagedAndSortedResultRequestDto, CreateUpdateTagDto>
{
}
