/*
 * Contract for the category tree. Categories are listed by parent code, which is empty by default,
 * and named by id. They can be moved, reordered or shifted among siblings, imported from full
 * names, and listed for the shelves of a room given by its code.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Products;

public interface IProductCategoryAppService : IApplicationService
{
    Task<string> GetCategoryNameByIdAsync(Guid categoryId, bool isContainParent = false);
    Task<CategoryDto> CreateAsync(CreateCategoryDto input);
    Task<CategoryDto> UpdateAsync(UpdateCategoryDto input);
    Task DeleteAsync(Guid id);
    Task<List<CategoryDto>> GetListAsync(string parentCode = "");
    Task MoveCategoryAsync(MoveCategoryDto input);
    Task ReOrderCategoryAsync(ReOrderCategoryDto input);
    Task MoveUpOrDownAsync(MoveUpOrDownDto input);
    Task ImportCategory(List<string> categoryFullNames);
    Task<ListResultDto<CategoriesInStoreDto>> GetCategoriesInStoreAsync(string roomCode);
}
