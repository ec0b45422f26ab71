/*
 * Numbers demand plans by asking the code generator for the next code under this business name,
 * passing the prefix and the current day.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.Coder.Coding;
using Jalrinix.Coder.Coding.Dtos;
using Volo.Abp;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.ApplyProductPlans;

public class ApplyProductPlanManager : DomainService, IApplyProductPlanManager
{
    public const string CodeBusinessName = "Coder.SP.ApplyPlanCode";
    private readonly ICodeGeneratorAppService _codeGenerator;

    public ApplyProductPlanManager(ICodeGeneratorAppService codeGenerator) { _codeGenerator = codeGenerator; }

    public async Task SetCodeAsync(ApplyProductPlan plan)
    {
        // Clock.Now formatted as yyyyMMdd gives an eight-digit day, and the running number comes
        // from the generator. Only plan.Code is set, so the caller must save the plan.
        plan.Code = await _codeGenerator.GetNextCodeAsync(new GetCodeRequestDto
        {
            BusinessName = CodeBusinessName,
            Parameters = new List<NameValue> { new("Prefix", "XQ"), new("Date", Clock.Now.ToString("yyyyMMdd")) }
        });
    }
}
