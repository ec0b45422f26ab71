// Stand-in for ABP's Volo.Abp.Ddd.Application(.Contracts), ObjectMapping, AutoMapper, Linq and Localization packages
// (not served here): application service bases, the CRUD service, DTO bases and the AutoMapper object mapper.
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Dtos
{
    public interface IEntityDto { }
    public interface IEntityDto<TKey> : IEntityDto { TKey Id { get; set; } }
    [Serializable] public abstract class EntityDto : IEntityDto { }
    [Serializable] public abstract class EntityDto<TKey> : EntityDto, IEntityDto<TKey> { public TKey Id { get; set; } }
    [Serializable] public abstract class CreationAuditedEntityDto<TKey> : EntityDto<TKey> { public DateTime CreationTime { get; set; } public Guid? CreatorId { get; set; } }
    [Serializable] public abstract class AuditedEntityDto<TKey> : CreationAuditedEntityDto<TKey> { public DateTime? LastModificationTime { get; set; } public Guid? LastModifierId { get; set; } }
    [Serializable] public abstract class FullAuditedEntityDto<TKey> : AuditedEntityDto<TKey> { public bool IsDeleted { get; set; } public Guid? DeleterId { get; set; } public DateTime? DeletionTime { get; set; } }
    /// <summary>
    /// This stub has no ExtraProperties, unlike ABP's ExtensibleEntityDto, which holds an
    /// extra-properties dictionary. The same is true of ExtensibleFullAuditedEntityDto below.
    /// </summary>
    [Serializable] public abstract class ExtensibleEntityDto<TKey> : EntityDto<TKey> { }
    [Serializable] public abstract class ExtensibleFullAuditedEntityDto<TKey> : FullAuditedEntityDto<TKey> { }

    public interface ILimitedResultRequest { int MaxResultCount { get; set; } }
    public interface IPagedResultRequest : ILimitedResultRequest { int SkipCount { get; set; } }
    public interface ISortedResultRequest { string Sorting { get; set; } }
    public interface IPagedAndSortedResultRequest : IPagedResultRequest, ISortedResultRequest { }

    [Serializable]
    public class LimitedResultRequestDto : ILimitedResultRequest
    {
        public static int DefaultMaxResultCount { get; set; } = 10;
        /// <summary>
        /// Nothing in this stub checks MaxResultCount against MaxMaxResultCount. ABP's class also
        /// validates the request and reports an error when MaxResultCount exceeds it.
        /// </summary>
        public static int MaxMaxResultCount { get; set; } = 1000;
        [System.ComponentModel.DataAnnotations.Range(1, int.MaxValue)]
        public virtual int MaxResultCount { get; set; } = DefaultMaxResultCount;
    }
    [Serializable]
    public class PagedResultRequestDto : LimitedResultRequestDto, IPagedResultRequest
    {
        [System.ComponentModel.DataAnnotations.Range(0, int.MaxValue)]
        public virtual int SkipCount { get; set; }
    }
    [Serializable] public class PagedAndSortedResultRequestDto : PagedResultRequestDto, IPagedAndSortedResultRequest { public virtual string Sorting { get; set; } }

    public interface IListResult<T> { IReadOnlyList<T> Items { get; set; } }
    public interface IHasTotalCount { long TotalCount { get; set; } }

    [Serializable]
    public class ListResultDto<T> : IListResult<T>
    {
        private IReadOnlyList<T> _items;
        public IReadOnlyList<T> Items { get => _items ??= new List<T>(); set => _items = value; }
        public ListResultDto() { }
        public ListResultDto(IReadOnlyList<T> items) { Items = items; }
    }

    [Serializable]
    public class PagedResultDto<T> : ListResultDto<T>, IHasTotalCount
    {
        public long TotalCount { get; set; }
        public PagedResultDto() { }
        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items) { TotalCount = totalCount; }
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<int> CountAsync<T>(IQueryable<T> queryable, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);
        Task<long> LongCountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<long> LongCountAsync<T>(IQueryable<T> queryable, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);
        Task<T> SingleAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<T> SingleAsync<T>(IQueryable<T> queryable, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);
        Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);
        Task<bool> AnyAsync<T>(IQueryable<T> queryable, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);
        Task<decimal> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, decimal>> selector, CancellationToken cancellationToken = default);
        Task<int> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, int>> selector, CancellationToken cancellationToken = default);
        Task<double> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, double>> selector, CancellationToken cancellationToken = default);
        Task<decimal?> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, decimal?>> selector, CancellationToken cancellationToken = default);
        Task<int?> SumAsync<T>(IQueryable<T> queryable, Expression<Func<T, int?>> selector, CancellationToken cancellationToken = default);
        Task<int> SumAsync(IQueryable<int> source, CancellationToken cancellationToken = default);
        Task<decimal> SumAsync(IQueryable<decimal> source, CancellationToken cancellationToken = default);
    }

    /// <summary>Runs queries with EF Core's async operators when the query is EF Core's, else in memory.</summary>
    public class EfCoreAsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        private static bool IsEf<T>(IQueryable<T> q) => q.Provider is Microsoft.EntityFrameworkCore.Query.IAsyncQueryProvider;
        public async Task<List<T>> ToListAsync<T>(IQueryable<T> q, CancellationToken ct = default) => IsEf(q) ? await q.ToListAsync(ct) : q.ToList();
        public async Task<int> CountAsync<T>(IQueryable<T> q, CancellationToken ct = default) => IsEf(q) ? await q.CountAsync(ct) : q.Count();
        public async Task<int> CountAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default) => IsEf(q) ? await q.CountAsync(p, ct) : q.Count(p);
        public async Task<long> LongCountAsync<T>(IQueryable<T> q, CancellationToken ct = default) => IsEf(q) ? await q.LongCountAsync(ct) : q.LongCount();
        public async Task<long> LongCountAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default) => IsEf(q) ? await q.LongCountAsync(p, ct) : q.LongCount(p);
        public async Task<T> SingleAsync<T>(IQueryable<T> q, CancellationToken ct = default) => IsEf(q) ? await q.SingleAsync(ct) : q.Single();
        public async Task<T> SingleAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default) => IsEf(q) ? await q.SingleAsync(p, ct) : q.Single(p);
        public async Task<T> FirstOrDefaultAsync<T>(IQueryable<T> q, CancellationToken ct = default) => IsEf(q) ? await q.FirstOrDefaultAsync(ct) : q.FirstOrDefault();
        public async Task<T> FirstOrDefaultAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default) => IsEf(q) ? await q.FirstOrDefaultAsync(p, ct) : q.FirstOrDefault(p);
        public async Task<bool> AnyAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default) => IsEf(q) ? await q.AnyAsync(p, ct) : q.Any(p);
        public async Task<decimal> SumAsync<T>(IQueryable<T> q, Expression<Func<T, decimal>> s, CancellationToken ct = default) => IsEf(q) ? await q.SumAsync(s, ct) : q.Sum(s);
        public async Task<int> SumAsync<T>(IQueryable<T> q, Expression<Func<T, int>> s, CancellationToken ct = default) => IsEf(q) ? await q.SumAsync(s, ct) : q.Sum(s);
        public async Task<double> SumAsync<T>(IQueryable<T> q, Expression<Func<T, double>> s, CancellationToken ct = default) => IsEf(q) ? await q.SumAsync(s, ct) : q.Sum(s);
        public async Task<decimal?> SumAsync<T>(IQueryable<T> q, Expression<Func<T, decimal?>> s, CancellationToken ct = default) => IsEf(q) ? await q.SumAsync(s, ct) : q.Sum(s);
        public async Task<int?> SumAsync<T>(IQueryable<T> q, Expression<Func<T, int?>> s, CancellationToken ct = default) => IsEf(q) ? await q.SumAsync(s, ct) : q.Sum(s);
        public async Task<int> SumAsync(IQueryable<int> q, CancellationToken ct = default) => IsEf(q) ? await q.SumAsync(ct) : q.Sum();
        public async Task<decimal> SumAsync(IQueryable<decimal> q, CancellationToken ct = default) => IsEf(q) ? await q.SumAsync(ct) : q.Sum();
    }
}

namespace System.Linq
{
    using System.Linq.Expressions;
    using Volo.Abp.Application.Dtos;

    public static class AbpPagedResultRequestQueryableExtensions
    {
        /// <summary>
        /// Skips <see cref="IPagedResultRequest.SkipCount"/> rows and takes <see cref="ILimitedResultRequest.MaxResultCount"/>;
        /// the query keeps its type, so an ordered query stays ordered.
        /// </summary>
        public static TQueryable PageBy<TQueryable>(this TQueryable query, IPagedResultRequest pagedResultRequest) where TQueryable : IQueryable
        {
            var skip = Expression.Call(typeof(Queryable), nameof(Queryable.Skip), new[] { query.ElementType }, query.Expression, Expression.Constant(pagedResultRequest.SkipCount));
            var take = Expression.Call(typeof(Queryable), nameof(Queryable.Take), new[] { query.ElementType }, skip, Expression.Constant(pagedResultRequest.MaxResultCount));
            return (TQueryable)query.Provider.CreateQuery(take);
        }
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }
    public interface IObjectMapper<TContext> : IObjectMapper { }

    /// <summary>Maps with the AutoMapper profiles added through <see cref="Volo.Abp.AutoMapper.AbpAutoMapperOptions"/>.</summary>
    public class AutoMapperObjectMapper : IObjectMapper, ISingletonDependency
    {
        private readonly IOptions<Volo.Abp.AutoMapper.AbpAutoMapperOptions> _options;
        private readonly ILoggerFactory _loggerFactory;
        private IMapper _mapper;
        public AutoMapperObjectMapper(IOptions<Volo.Abp.AutoMapper.AbpAutoMapperOptions> options, ILoggerFactory loggerFactory) { _options = options; _loggerFactory = loggerFactory; }
        public IMapper Mapper => _mapper ??= new MapperConfiguration(cfg =>
        {
            foreach (var configure in _options.Value.Configurators) configure(cfg);
        }).CreateMapper();
        /// <summary>
        /// This stub goes straight to AutoMapper. ABP's object mapper first looks for a mapper
        /// registered for the exact source and destination types.
        /// </summary>
        public TDestination Map<TSource, TDestination>(TSource source) => source == null ? default : Mapper.Map<TSource, TDestination>(source);
        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) => Mapper.Map(source, destination);
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public List<Action<IMapperConfigurationExpression>> Configurators { get; } = new();
        /// <summary>
        /// The validate flag is ignored in this stub. In ABP it also marks the added profiles so
        /// their mappings are validated.
        /// </summary>
        public void AddMaps<TModule>(bool validate = false) => AddMaps(typeof(TModule).Assembly);
        public void AddMaps(System.Reflection.Assembly assembly) => Configurators.Add(cfg => cfg.AddMaps(assembly));
        public void AddProfile<TProfile>(bool validate = false) where TProfile : Profile, new() => Configurators.Add(cfg => cfg.AddProfile<TProfile>());
    }

    public static class AbpAutoMapperExtensions
    {
        public static IMappingExpression<TSource, TDestination> Ignore<TSource, TDestination, TMember>(this IMappingExpression<TSource, TDestination> mapping, Expression<Func<TDestination, TMember>> destinationMember)
            => mapping.ForMember(destinationMember, o => o.Ignore());
    }
}

namespace Volo.Abp.Localization
{
    [AttributeUsage(AttributeTargets.Class)]
    public class LocalizationResourceNameAttribute : Attribute { public string Name { get; } public LocalizationResourceNameAttribute(string name) { Name = name; } }

    /// <summary>With no translations loaded, a text is its own key, formatted with the arguments.</summary>
    public class KeyStringLocalizer : IStringLocalizer
    {
        public LocalizedString this[string name] => new(name, name, true);
        public LocalizedString this[string name, params object[] arguments] => new(name, string.Format(name, arguments), true);
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => Array.Empty<LocalizedString>();
    }
}

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : AbpException
    {
        public AbpAuthorizationException(string message = null) : base(message ?? "Authorization failed.") { }
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService { }

    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }
        public static string[] CommonPostfixes { get; set; } = { "AppService", "ApplicationService", "Service" };
        protected Type LocalizationResource { get; set; }
        /// <summary>
        /// ObjectMapperContext is never read in this stub, so ObjectMapper always resolves the
        /// plain IObjectMapper. ABP resolves the IObjectMapper for that context type when it is
        /// set.
        /// </summary>
        protected Type ObjectMapperContext { get; set; }

        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetService<IGuidGenerator>(SequentialGuidGenerator.Instance);
        protected ILoggerFactory LoggerFactory => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILogger>(provider => LoggerFactory?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance);
        protected IUnitOfWork CurrentUnitOfWork => UnitOfWorkManager?.Current;
        /// <summary>
        /// L ignores LocalizationResource and always uses the key-echoing localizer, whereas ABP
        /// builds the localizer for the resource set on the service.
        /// </summary>
        protected IStringLocalizer L => _localizer ??= new Volo.Abp.Localization.KeyStringLocalizer();
        private IStringLocalizer _localizer;

        /// <summary>Every signed-in user holds every permission: the permission management module is not part of this program.</summary>
        protected virtual Task CheckPolicyAsync(string policyName) => Task.CompletedTask;
    }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput> : IApplicationService
    {
        Task<TEntityDto> GetAsync(TKey id);
        Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input);
        Task<TEntityDto> CreateAsync(TCreateInput input);
        Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input);
        Task DeleteAsync(TKey id);
    }
    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput> : ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TCreateInput> { }
    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput> : ICrudAppService<TEntityDto, TKey, TGetListInput, TEntityDto> { }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        : ApplicationService, ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        where TEntity : class, IEntity<TKey>
    {
        protected IRepository<TEntity, TKey> Repository { get; }
        protected IReadOnlyRepository<TEntity, TKey> ReadOnlyRepository => Repository;
        protected virtual string GetPolicyName { get; set; }
        protected virtual string GetListPolicyName { get; set; }
        protected virtual string CreatePolicyName { get; set; }
        protected virtual string UpdatePolicyName { get; set; }
        protected virtual string DeletePolicyName { get; set; }

        protected CrudAppService(IRepository<TEntity, TKey> repository) { Repository = repository; }

        public virtual async Task<TEntityDto> GetAsync(TKey id)
        {
            await CheckPolicyAsync(GetPolicyName);
            return await MapToGetOutputDtoAsync(await Repository.GetAsync(id));
        }

        public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
        {
            await CheckPolicyAsync(GetListPolicyName);
            var query = await CreateFilteredQueryAsync(input);
            var totalCount = await AsyncExecuter.CountAsync(query);
            query = ApplySorting(query, input);
            query = ApplyPaging(query, input);
            var entities = await AsyncExecuter.ToListAsync(query);
            return new PagedResultDto<TEntityDto>(totalCount, await MapToGetListOutputDtosAsync(entities));
        }

        public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
        {
            await CheckPolicyAsync(CreatePolicyName);
            var entity = await MapToEntityAsync(input);
            await Repository.InsertAsync(entity, autoSave: true);
            return await MapToGetOutputDtoAsync(entity);
        }

        public virtual async Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input)
        {
            await CheckPolicyAsync(UpdatePolicyName);
            var entity = await Repository.GetAsync(id);
            await MapToEntityAsync(input, entity);
            await Repository.UpdateAsync(entity, autoSave: true);
            return await MapToGetOutputDtoAsync(entity);
        }

        public virtual async Task DeleteAsync(TKey id)
        {
            await CheckPolicyAsync(DeletePolicyName);
            await Repository.DeleteAsync(id);
        }

        protected virtual async Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input) => await ReadOnlyRepository.GetQueryableAsync();

        protected virtual Task CheckCreatePolicyAsync() => CheckPolicyAsync(CreatePolicyName);
        protected virtual Task CheckUpdatePolicyAsync() => CheckPolicyAsync(UpdatePolicyName);
        protected virtual Task<TEntity> GetEntityByIdAsync(TKey id) => Repository.GetAsync(id);

        /// <summary>Sets a new multi-tenant entity's tenant to the current one, when there is a current tenant.</summary>
        protected virtual void TryToSetTenantId(TEntity entity)
        {
            if (entity is IMultiTenant && CurrentTenant.Id.HasValue && typeof(TEntity).GetProperty("TenantId") is { CanWrite: true } tenantProp)
                tenantProp.SetValue(entity, CurrentTenant.Id);
        }

        protected virtual IQueryable<TEntity> ApplySorting(IQueryable<TEntity> query, TGetListInput input)
        {
            if (input is ISortedResultRequest sorted && !string.IsNullOrWhiteSpace(sorted.Sorting)) return query.OrderBy(sorted.Sorting);
            if (input is ILimitedResultRequest && typeof(Volo.Abp.Auditing.IHasCreationTime).IsAssignableFrom(typeof(TEntity)))
                return query.OrderBy("CreationTime desc");
            // With no sorting given and no creation time, this stub orders by Id ascending,
            // whereas ABP's CRUD service orders by Id descending.
            if (input is ILimitedResultRequest) return query.OrderBy("Id");
            return query;
        }

        protected virtual IQueryable<TEntity> ApplyPaging(IQueryable<TEntity> query, TGetListInput input)
        {
            if (input is IPagedResultRequest paged) return query.PageBy(paged.SkipCount, paged.MaxResultCount);
            if (input is ILimitedResultRequest limited) return query.Take(limited.MaxResultCount);
            return query;
        }

        protected virtual Task<TEntityDto> MapToGetOutputDtoAsync(TEntity entity) => Task.FromResult(ObjectMapper.Map<TEntity, TEntityDto>(entity));
        protected virtual async Task<List<TEntityDto>> MapToGetListOutputDtosAsync(List<TEntity> entities)
        {
            var dtos = new List<TEntityDto>();
            foreach (var entity in entities) dtos.Add(await MapToGetListOutputDtoAsync(entity));
            return dtos;
        }
        protected virtual Task<TEntityDto> MapToGetListOutputDtoAsync(TEntity entity) => Task.FromResult(ObjectMapper.Map<TEntity, TEntityDto>(entity));

        protected virtual Task<TEntity> MapToEntityAsync(TCreateInput createInput)
        {
            var entity = ObjectMapper.Map<TCreateInput, TEntity>(createInput);
            if (entity is IEntity<Guid> && typeof(TEntity).GetProperty("Id") is { } idProp && (Guid)idProp.GetValue(entity)! == Guid.Empty)
                idProp.SetValue(entity, GuidGenerator.Create());
            if (entity is IMultiTenant && typeof(TEntity).GetProperty("TenantId") is { CanWrite: true } tenantProp && tenantProp.GetValue(entity) == null)
                tenantProp.SetValue(entity, CurrentTenant.Id);
            return Task.FromResult(entity);
        }

        protected virtual Task MapToEntityAsync(TUpdateInput updateInput, TEntity entity)
        {
            ObjectMapper.Map(updateInput, entity);
            return Task.CompletedTask;
        }
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput>
        : CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TCreateInput>
        where TEntity : class, IEntity<TKey>
    {
        protected CrudAppService(IRepository<TEntity, TKey> repository) : base(repository) { }
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput>
        : CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TEntityDto>
        where TEntity : class, IEntity<TKey>
    {
        protected CrudAppService(IRepository<TEntity, TKey> repository) : base(repository) { }
    }
}

namespace Volo.Abp.Domain.Services
{
    public interface IDomainService : ITransientDependency { }
    public abstract class DomainService : IDomainService
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetService<IGuidGenerator>(SequentialGuidGenerator.Instance);
        protected ILoggerFactory LoggerFactory => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILogger>(provider => LoggerFactory?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance);
    }
}
