/*
 * Numbers request forms. It picks a prefix from the form type and asks the code generator for the
 * next code under one business name, passing the prefix and the current day as parameters.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.Coder.Coding;
using Jalrinix.Coder.Coding.Dtos;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.RequestProductForms;

public class RequestProductFormManager : DomainService, IRequestProductFormManager
{
    public const string CodeBusinessName = "Coder.SP.RequestFormCode";
    private readonly ICodeGeneratorAppService _codeGenerator;

    public RequestProductFormManager(ICodeGeneratorAppService codeGenerator) { _codeGenerator = codeGenerator; }

    public async Task SetCodeAsync(RequestProductFormEntity form)
    {
        // Borrow gives JY and StoreMove gives YK. Every other type, requisitions included, falls
        // to LY.
        var prefix = form.FormType switch
        {
            RequestFormTypeEnum.Borrow => "JY",
            RequestFormTypeEnum.StoreMove => "YK",
            _ => "LY"
        };
        // The day comes from the domain service's Clock, formatted as yyyyMMdd, and is sent with
        // the prefix as named parameters.
        form.Code = await _codeGenerator.GetNextCodeAsync(new GetCodeRequestDto
        {
            BusinessName = CodeBusinessName,
            Parameters = new List<NameValue> { new("Prefix", prefix), new("Date", Clock.Now.ToString("yyyyMMdd")) }
        });
    }
}
