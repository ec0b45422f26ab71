using System.Threading.Tasks;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.ApplyProductPlans;

public interface IApplyProductPlanManager : IDomainService
{
    /// <summary>Gives the plan its number ("XQ", the day, a running number).</summary>
    Task SetCodeAsync(ApplyProductPlan plan);
}
