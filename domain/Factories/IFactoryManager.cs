using System.Threading.Tasks;

namespace Jalrinix.SparePart.Factories;

public interface IFactoryManager
{
    /// <summary>Adds a factory (maker); its name must not be taken.</summary>
    Task<FactoryEntity> CreateAsync(FactoryEntity factory);

    /// <summary>The factory of that name, added first if there is none.</summary>
    Task<FactoryEntity> CreateIfNotContainsAsync(string name);
}
