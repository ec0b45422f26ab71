/*
 * Repository of tags by Guid id, offering only the generic operations.
 */
using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Tags;

public interface ITagRepository : IRepository<Tag, Guid>
{
}
