/*
 * Manages manufacturer records for the current user through three injected dependencies: the
 * factory manager and repositories for factories and store products. Create and update both reject
 * a name that another record already uses. Delete first checks the product repository and refuses
 * to run while any product still points at the factory. The list query filters by keyword and
 * sorts newest first. Name-based lookup-or-create is left to the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.Factories;
using Microsoft.AspNetCore.Authorization;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Store
{
    /// <summary>
    /// The class-level attribute means every public method here requires an authenticated caller.
    /// </summary>
    [Authorize]
    public class FactoryAppService : ApplicationService, IFactoryAppService
    {
        private readonly IFactoryManager _factoryManager;
        private readonly IRepository<FactoryEntity, Guid> _factoryRepository;
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;

        public FactoryAppService(
            IFactoryManager factoryManager,
            IRepository<FactoryEntity, Guid> factoryRepository,
            IRepository<StoreProductEntity, Guid> productRepository
        )
        {
            _factoryManager = factoryManager;
            _factoryRepository = factoryRepository;
            _productRepository = productRepository;
        }

        /// <summary>
        /// 添加厂商
        /// </summary>
        public async Task<FactoryDto> CreateAsync(CreateFactoryDto input)
        {
            // Names must match exactly to count as taken. A duplicate throws before any mapping,
            // so nothing is created.
            if (await _factoryRepository.FirstOrDefaultAsync(x => x.FactoryName == input.FactoryName) is not null)
            {
                throw new UserFriendlyException($"名称{input.FactoryName}已经存在");
            }
            // 将输入信息映射到实体类
            var entity = ObjectMapper.Map<CreateFactoryDto, FactoryEntity>(input);
            // The new record is tied to the caller's tenant.
            entity.TenantId = CurrentTenant.Id;

            // Creation goes through the manager, not the repository. The entity it returns is what
            // gets mapped to the result.
            entity = await _factoryManager.CreateAsync(entity);

            return ObjectMapper.Map<FactoryEntity, FactoryDto>(entity);
        }

        /// <summary>
        /// 更新厂商信息
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<FactoryDto> UpdateAsync(CreateFactoryDto input)
        {
            if (!input.Id.HasValue)
            {
                throw new UserFriendlyException("Id 不能为空");
            }

            // A name may be reused only by the record that already holds it. For example, renaming
            // factory A to factory B's name throws, while saving A with its own name passes.
            var data = await _factoryRepository.FirstOrDefaultAsync(x => x.FactoryName == input.FactoryName);
            if (data != null)
            {
                if (data.Id != input.Id.Value)
                {
                    throw new UserFriendlyException($"名称{input.FactoryName}已经存在");
                }
            }

            // GetAsync throws if the id does not exist, so a missing factory ends the update here.
            var factory = await _factoryRepository.GetAsync(m => m.Id == input.Id.Value);

            ObjectMapper.Map<CreateFactoryDto, FactoryEntity>(input, factory);

            factory = await _factoryRepository.UpdateAsync(factory);

            return ObjectMapper.Map<FactoryEntity, FactoryDto>(factory);
        }

        /// 根据Id删除单个厂商
        public async Task<string> DeleteAsync(Guid id)
        {
            //校验是否有产品引用
            var usedProduct = (await _productRepository.GetQueryableAsync())
                .Where(p => p.FactoryId == id)
                .Select(p => p.ProductName)
                .Take(3)
                .ToList();
            // At most three product names are fetched, just enough for the error message, such as
            // "A,B,C".
            if (usedProduct.Count > 0)
            {
                throw new UserFriendlyException("删除失败：" + usedProduct.JoinAsString(",") + "等产品正在使用该厂商！");
            }

            // Reached only when no product references this factory id.
            await _factoryRepository.DeleteAsync(id);

            return "删除成功！";
        }



        /// <summary>
        /// 获取厂商信息列表
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<FactoryDto>> GetListAsync(QueryFactoryDto param)
        {
            var query = await _factoryRepository.GetQueryableAsync();
            // This is a substring match on the name. A blank or whitespace keyword applies no
            // filter.
            query = query.WhereIf(!param.Keyword.IsNullOrWhiteSpace(), f => f.FactoryName.Contains(param.Keyword!));
            query = query.OrderByDescending(f => f.CreationTime);
            // No Skip or Take is applied, so every matching row is returned and totalCount equals
            // the number of items.
            var totalCount = await AsyncExecuter.CountAsync(query);
            var entities = await AsyncExecuter.ToListAsync(query);
            var dtos = ObjectMapper.Map<List<FactoryEntity>, List<FactoryDto>>(entities);

            return new PagedResultDto<FactoryDto>(totalCount, dtos);
        }
        /// <summary>
        /// 根据名字判断是否存在厂商，不存在则自动添加新的厂商名。
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        [RemoteService(false)]
        public async Task<FactoryDto> GetOrAddByName(string name)
        {
            // RemoteService(false) keeps this method off the remote API, so it is meant for
            // in-process callers.
            var factory = await _factoryManager.CreateIfNotContainsAsync(name);
            return ObjectMapper.Map<FactoryEntity, FactoryDto>(factory);
        }

    }
}
