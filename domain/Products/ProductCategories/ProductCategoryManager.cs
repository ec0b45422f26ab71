/*
 * Reads product categories from the data dictionary. Every query is limited to rows whose
 * CategoryCode equals CategoryDictionaryCode, so rows of other dictionaries never appear.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Extension.DataManager;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.Products.ProductCategories;

public class ProductCategoryManager : DomainService, IProductCategoryManager
{
    /// <summary>The dictionary that holds the product categories.</summary>
    public const string CategoryDictionaryCode = "s";

    private readonly IRepository<DataDictionary, Guid> _categoryRepository;

    public ProductCategoryManager(IRepository<DataDictionary, Guid> categoryRepository)
    {
        _categoryRepository = categoryRepository;
    }

    /// <summary>
    /// Without the dictionary filter, a row of another dictionary with the same code could be
    /// returned. Gives the first match, or null.
    /// </summary>
    public async Task<DataDictionary> FindByCodeAsync(string code)
        => await _categoryRepository.FirstOrDefaultAsync(x => x.CategoryCode == CategoryDictionaryCode && x.Code == code);

    public async Task<List<DataDictionary>> GetAllAsync()
        => await _categoryRepository.GetListAsync(x => x.CategoryCode == CategoryDictionaryCode);
}
