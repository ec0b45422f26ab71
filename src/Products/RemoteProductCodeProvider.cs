/*
 * Product code provider that takes the place of any other registered IProductCodeProvider and gets
 * each new code from the code generator service. NextAsync looks up the product's category in the
 * data dictionary and passes that category's code as the CategoryCode parameter of the product
 * code rule.
 */
using Jalrinix.Coder.Coding;
using Jalrinix.Coder.Coding.Dtos;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.Products.CodeProvider;
using Extension.DataManager;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrinix.SparePart.Products;

[Dependency(ReplaceServices = true)]
public class RemoteProductCodeProvider : IProductCodeProvider, ITransientDependency
{
    private readonly IRepository<DataDictionary, System.Guid> _categoryRepository;
    private readonly ICodeGeneratorAppService _codeGeneratorAppService;
    public RemoteProductCodeProvider(IRepository<DataDictionary, System.Guid> repository, ICodeGeneratorAppService codeGeneratorAppService)
    {
        _categoryRepository = repository;
        _codeGeneratorAppService = codeGeneratorAppService;
    }

    [UnitOfWork]
    public virtual async Task<string> NextAsync(StoreProductEntity product)
    {
        // A category that is not found does not stop the request; category?.Code then sends null
        // as CategoryCode.
        var category = await _categoryRepository.FindAsync(product.CategoryId);
        return await _codeGeneratorAppService.GetNextCodeAsync(
            new GetCodeRequestDto()
            {
                BusinessName = "Coder.SP.ProductCode",
                Parameters = new System.Collections.Generic.List<Volo.Abp.NameValue>
                    {
                        new("CategoryCode", category?.Code)
                    }
            }
        );
    }
}
