using System.Threading.Tasks;

namespace Jalrinix.SparePart.Tags;

public interface ITagManager
{
    /// <summary>The tag of that name, added first if there is none.</summary>
    Task<Tag> FindOrCreateAsync(string name);
}
