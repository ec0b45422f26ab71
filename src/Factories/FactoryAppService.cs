/*
 * Application service for factory records: create, update, delete and keyword listing, plus an
 * in-process lookup that adds a factory by name when none exists. Create and update reject a
 * factory name already held by another record. Creation and by-name lookup go through the factory
 * manager, while update, delete and listing use the factory repository directly. Delete first
 * checks the store product repository and refuses while any product still references the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Store;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Factories;


[Authorize]
public class FactoryAppService : ApplicationService, IFactoryAppService
{
    private readonly IFactoryManager _factoryManager;
    private readonly IRepository<FactoryEntity, Guid> _factoryRepository;
    private readonly IRepository<StoreProductEntity, Guid> _productRepository;

    public FactoryAppService(IFactoryManager factoryManager, IRepository<FactoryEntity, Guid> factoryRepository, IRepository<StoreProductEntity, Guid> productRepository)
    {
        _factoryManager = factoryManager;
        _factoryRepository = factoryRepository;
        _productRepository = productRepository;
    }
    
    #region 编辑
    
    /// <summary>
    /// 创建
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    /// <exception cref="UserFriendlyException"></exception>
    public async Task<FactoryDto> CreateAsync(CreateFactoryDto input)
    {
        // Names must match exactly to count as a duplicate, so an existing name blocks creation.
        if (await _factoryRepository.FirstOrDefaultAsync(x => x.FactoryName == input.FactoryName) != null)
        {
            throw new UserFriendlyException("名称" + input.FactoryName + "已经存在");
        }

        var entity = ObjectMapper.Map<CreateFactoryDto, FactoryEntity>(input);
        // The current tenant is stamped from the request context rather than taken from the input.
        entity.TenantId = CurrentTenant.Id;
        var res = await _factoryManager.CreateAsync(entity);

        return ObjectMapper.Map<FactoryEntity, FactoryDto>(res);
    }


    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    /// <exception cref="UserFriendlyException"></exception>   
    public async Task<FactoryDto> UpdateAsync(CreateFactoryDto input)
    {
        if (input.Id == null)
        {
            throw new UserFriendlyException("Id " + "不能为空");
        }

        var same = await _factoryRepository.FirstOrDefaultAsync(x => x.FactoryName == input.FactoryName);
        if (same != null)
        {
            // A name match on the record being updated is allowed: renaming factory A to its own
            // current name passes, but taking factory B's name throws.
            if (same.Id != input.Id.Value)
            {
                throw new UserFriendlyException("名称" + input.FactoryName + "已经存在");
            }
        }

        // The null check above makes the Value access valid here; GetAsync throws if no factory
        // has this Id.
        var entity = await _factoryRepository.GetAsync(m => m.Id == input.Id!.Value);
        // Mapping into the loaded entity overwrites its fields with the input values before the
        // update is saved.
        ObjectMapper.Map(input, entity);
        entity = await _factoryRepository.UpdateAsync(entity);
        return ObjectMapper.Map<FactoryEntity, FactoryDto>(entity);
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    /// <exception cref="UserFriendlyException"></exception>
    public async Task<string> DeleteAsync(Guid id)
    {
        // Only up to three product names are fetched, so with five referencing products the
        // message lists three followed by "等".
        var usingProductNames = (await _productRepository.GetQueryableAsync()).Where(p => p.FactoryId == id).Select(p => p.ProductName).Take(3)
            .ToList();
        if (usingProductNames.Count > 0)
        {
            throw new UserFriendlyException($"删除失败：{usingProductNames.JoinAsString($",")}等产品正在使用该厂商！");
        }

        await _factoryRepository.DeleteAsync(id);
        return "删除成功！";
    }

    #endregion

    #region 列表查询

    /// <summary>
    /// 查找
    /// </summary>
    /// <param name="param"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<FactoryDto>> GetListAsync(QueryFactoryDto param)
    {
        var query = await _factoryRepository.GetQueryableAsync();
        // When a keyword is given, names containing it as a substring match; a blank keyword
        // returns every factory.
        query = query.WhereIf(!param.Keyword.IsNullOrWhiteSpace(),
            f => f.FactoryName.Contains(param.Keyword));
        query = query.OrderByDescending(f => f.CreationTime);
        // No skip or take is applied, so all matches are returned and the count equals the number
        // of items.
        int count = await AsyncExecuter.CountAsync(query);
        var entities = await AsyncExecuter.ToListAsync(query);
        var items = ObjectMapper.Map<List<FactoryEntity>, List<FactoryDto>>(entities);
        return new PagedResultDto<FactoryDto>(
            count,
            items
        );
    }

    #endregion

    /// <summary>
    /// Hidden from the remote API, so only server-side code can call it.
    /// </summary>
    [RemoteService(false)]
    public async Task<FactoryDto> GetOrAddByName(string name)
    {
        // The manager returns the existing factory with this name, or a newly created one.
        var factoryEntity = await _factoryManager.CreateIfNotContainsAsync(name);
        return ObjectMapper.Map<FactoryEntity, FactoryDto>(factoryEntity);
    }
}
