using System.Threading.Tasks;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.RequestProductForms;

public interface IRequestProductFormManager : IDomainService
{
    /// <summary>Gives the form its number: a prefix by form type ("LY" requisition, "JY" borrowing, "YK" move), the day, a running number.</summary>
    Task SetCodeAsync(RequestProductFormEntity form);
}
