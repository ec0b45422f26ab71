using System.Threading.Tasks;

namespace Jalrinix.SparePart.Suppliers;

public interface ISupplierManager
{
    /// <summary>Adds a supplier; its name must not be taken.</summary>
    Task<Supplier> CreateAsync(Supplier supplier);

    /// <summary>The supplier of that name, added first if there is none.</summary>
    Task<Supplier> CreateIfNotContainsAsync(string name);
}
