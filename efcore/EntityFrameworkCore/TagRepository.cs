/*
 * ABP Entity Framework Core repository for Tag entities with Guid keys, backed by
 * SparePartDbContext.
 */
using Jalrinix.SparePart.Tags;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class TagRepository : EfCoreRepository<SparePartDbContext, Tag, Guid>, ITagRepository
{
    public TagRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}
