using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.Tags;

public class TagManager : DomainService, ITagManager
{
    private readonly ITagRepository _tagRepository;

    public TagManager(ITagRepository tagRepository)
    {
        _tagRepository = tagRepository;
    }

    public async Task<Tag> FindOrCreateAsync(string name)
    {
        var tag = await _tagRepository.FirstOrDefaultAsync(x => x.Name == name);
        if (tag != null) return tag;
        // Saved at once, so the same name later in this unit of work finds this tag.
        return await _tagRepository.InsertAsync(new Tag(GuidGenerator.Create(), name, CurrentTenant.Id), autoSave: true);
    }
}
