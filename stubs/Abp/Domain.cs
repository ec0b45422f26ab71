// Stand-in for ABP's Volo.Abp.Ddd.Domain, .Auditing, .Data and .MultiTenancy packages (not served here):
// entity base classes, audit interfaces, data filters, tenancy and repository interfaces, as the callers use them.
using System.Linq.Expressions;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Auditing
{
    public interface IHasCreationTime { DateTime CreationTime { get; } }
    public interface IMayHaveCreator { Guid? CreatorId { get; } }
    public interface ICreationAuditedObject : IHasCreationTime, IMayHaveCreator { }
    public interface IHasModificationTime { DateTime? LastModificationTime { get; } }
    public interface IModificationAuditedObject : IHasModificationTime { Guid? LastModifierId { get; } }
    public interface IAuditedObject : ICreationAuditedObject, IModificationAuditedObject { }
    public interface IHasDeletionTime : ISoftDelete { DateTime? DeletionTime { get; } }
    public interface IDeletionAuditedObject : IHasDeletionTime { Guid? DeleterId { get; } }
    public interface IFullAuditedObject : IAuditedObject, IDeletionAuditedObject { }
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public class DisableAuditingAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public class AuditedAttribute : Attribute { }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant { Guid? TenantId { get; } }

    public interface ICurrentTenant
    {
        bool IsAvailable { get; }
        Guid? Id { get; }
        string Name { get; }
        IDisposable Change(Guid? id, string name = null);
    }

    /// <summary>The tenant of the signed-in user, or of the scope opened with <see cref="Change"/>.</summary>
    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private static readonly AsyncLocal<Tuple<Guid?, string>> Scoped = new();
        private readonly IServiceProvider _serviceProvider;
        public CurrentTenant(IServiceProvider serviceProvider) { _serviceProvider = serviceProvider; }
        /// <summary>
        /// With no scope open, the tenant is read from the current user on every call, and Name is
        /// then null. ABP instead resolves the tenant and its name per request through its
        /// multi-tenancy middleware and resolvers. A scope opened with a null id gives the host
        /// even when the user has a tenant, as in ABP.
        /// </summary>
        public Guid? Id => Scoped.Value != null ? Scoped.Value.Item1 : _serviceProvider.GetService<Volo.Abp.Users.ICurrentUser>()?.TenantId;
        public string Name => Scoped.Value?.Item2;
        public bool IsAvailable => Id.HasValue;
        public IDisposable Change(Guid? id, string name = null)
        {
            var parent = Scoped.Value;
            Scoped.Value = Tuple.Create(id, name);
            return new DisposeAction(() => Scoped.Value = parent);
        }
    }
}

namespace Volo.Abp.Data
{
    public interface IDataFilter
    {
        IDisposable Enable<TFilter>() where TFilter : class;
        IDisposable Disable<TFilter>() where TFilter : class;
        bool IsEnabled<TFilter>() where TFilter : class;
    }

    public interface IDataFilter<TFilter> where TFilter : class
    {
        IDisposable Enable();
        IDisposable Disable();
        bool IsEnabled { get; }
    }

    /// <summary>Switches a global query filter (<see cref="ISoftDelete"/>, <see cref="IMultiTenant"/>) for the current flow.</summary>
    public class DataFilter : IDataFilter, ISingletonDependency
    {
        private static readonly AsyncLocal<System.Collections.Immutable.ImmutableDictionary<Type, bool>> State = new();
        /// <summary>
        /// A filter that was never set in the current flow counts as enabled, so every filter
        /// starts on. ABP also takes starting states from AbpDataFilterOptions.DefaultStates, which
        /// this stub has no counterpart for. Disposing the returned object restores the parent
        /// dictionary, so nested Disable and Enable calls unwind in order.
        /// </summary>
        public bool IsEnabled<TFilter>() where TFilter : class => State.Value == null || !State.Value.TryGetValue(typeof(TFilter), out var on) || on;
        public IDisposable Enable<TFilter>() where TFilter : class => Set(typeof(TFilter), true);
        public IDisposable Disable<TFilter>() where TFilter : class => Set(typeof(TFilter), false);
        private static IDisposable Set(Type type, bool value)
        {
            var parent = State.Value;
            State.Value = (parent ?? System.Collections.Immutable.ImmutableDictionary<Type, bool>.Empty).SetItem(type, value);
            return new DisposeAction(() => State.Value = parent);
        }
    }

    public class DataFilter<TFilter> : IDataFilter<TFilter> where TFilter : class
    {
        private readonly IDataFilter _filter;
        public DataFilter(IDataFilter filter) { _filter = filter; }
        public IDisposable Enable() => _filter.Enable<TFilter>();
        public IDisposable Disable() => _filter.Disable<TFilter>();
        public bool IsEnabled => _filter.IsEnabled<TFilter>();
    }
}

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity { object[] GetKeys(); }
    public interface IEntity<TKey> : IEntity { TKey Id { get; } }
    public interface IAggregateRoot : IEntity { }
    public interface IAggregateRoot<TKey> : IEntity<TKey>, IAggregateRoot { }

    [Serializable]
    public abstract class Entity : IEntity
    {
        public abstract object[] GetKeys();
        public override string ToString() => $"[ENTITY: {GetType().Name}] Keys = {string.Join(", ", GetKeys())}";
    }

    [Serializable]
    public abstract class Entity<TKey> : Entity, IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; }
        protected Entity() { }
        protected Entity(TKey id) { Id = id; }
        /// <summary>
        /// Entity&lt;TKey&gt; keeps the base ToString, so it prints "Keys = " followed by the id.
        /// ABP's Entity&lt;TKey&gt; prints "Id = " instead.
        /// </summary>
        public override object[] GetKeys() => new object[] { Id };
    }

    [Serializable]
    public abstract class AggregateRoot : Entity, IAggregateRoot { }

    /// <summary>An entity that queues events; the DbContext publishes them when it saves the entity.</summary>
    public interface IGeneratesDomainEvents
    {
        IEnumerable<object> GetLocalEvents();
        IEnumerable<object> GetDistributedEvents();
        void ClearLocalEvents();
        void ClearDistributedEvents();
    }

    [Serializable]
    public abstract class BasicAggregateRoot<TKey> : Entity<TKey>, IAggregateRoot<TKey>, IGeneratesDomainEvents
    {
        /// <summary>
        /// Events are kept as bare objects with no order number, unlike ABP, which wraps each in a
        /// DomainEventRecord carrying an event order. Both getters return copies, so clearing after
        /// reading does not empty a list that was already handed out.
        /// </summary>
        private readonly List<object> _localEvents = new();
        private readonly List<object> _distributedEvents = new();
        protected BasicAggregateRoot() { }
        protected BasicAggregateRoot(TKey id) : base(id) { }
        public virtual IEnumerable<object> GetLocalEvents() => _localEvents.ToList();
        public virtual IEnumerable<object> GetDistributedEvents() => _distributedEvents.ToList();
        public virtual void ClearLocalEvents() => _localEvents.Clear();
        public virtual void ClearDistributedEvents() => _distributedEvents.Clear();
        /// <summary>Queues an event for the local event bus, published when the entity is next saved.</summary>
        protected virtual void AddLocalEvent(object eventData) => _localEvents.Add(eventData);
        /// <summary>Queues an event for the distributed event bus, published when the entity is next saved.</summary>
        protected virtual void AddDistributedEvent(object eventData) => _distributedEvents.Add(eventData);
    }

    [Serializable]
    public abstract class AggregateRoot<TKey> : BasicAggregateRoot<TKey>
    {
        /// <summary>
        /// Only the concurrency stamp is added here. ABP's AggregateRoot also implements
        /// IHasExtraProperties with an ExtraProperties dictionary, which this stub lacks, and ABP's
        /// stamp is set in the same way, as a fresh Guid in "N" format.
        /// </summary>
        public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");
        protected AggregateRoot() { }
        protected AggregateRoot(TKey id) : base(id) { }
    }

    public class EntityNotFoundException : AbpException
    {
        public Type EntityType { get; set; }
        public object Id { get; set; }
        public EntityNotFoundException() { }
        public EntityNotFoundException(string message) : base(message) { }
        public EntityNotFoundException(Type entityType, object id = null)
            : base(id == null ? $"There is no such an entity given id. Entity type: {entityType.FullName}" : $"There is no such an entity. Entity type: {entityType.FullName}, id: {id}")
        { EntityType = entityType; Id = id; }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    using Volo.Abp.Domain.Entities;

    [Serializable]
    public abstract class CreationAuditedEntity<TKey> : Entity<TKey>, ICreationAuditedObject
    {
        public virtual DateTime CreationTime { get; set; }
        public virtual Guid? CreatorId { get; set; }
        protected CreationAuditedEntity() { }
        protected CreationAuditedEntity(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class AuditedEntity<TKey> : CreationAuditedEntity<TKey>, IAuditedObject
    {
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
        protected AuditedEntity() { }
        protected AuditedEntity(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class FullAuditedEntity<TKey> : AuditedEntity<TKey>, IFullAuditedObject
    {
        public virtual bool IsDeleted { get; set; }
        public virtual Guid? DeleterId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }
        protected FullAuditedEntity() { }
        protected FullAuditedEntity(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class CreationAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, ICreationAuditedObject
    {
        public virtual DateTime CreationTime { get; set; }
        public virtual Guid? CreatorId { get; set; }
        protected CreationAuditedAggregateRoot() { }
        protected CreationAuditedAggregateRoot(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class AuditedAggregateRoot<TKey> : CreationAuditedAggregateRoot<TKey>, IAuditedObject
    {
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
        protected AuditedAggregateRoot() { }
        protected AuditedAggregateRoot(TKey id) : base(id) { }
    }

    [Serializable]
    public abstract class FullAuditedAggregateRoot<TKey> : AuditedAggregateRoot<TKey>, IFullAuditedObject
    {
        public virtual bool IsDeleted { get; set; }
        public virtual Guid? DeleterId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }
        protected FullAuditedAggregateRoot() { }
        protected FullAuditedAggregateRoot(TKey id) : base(id) { }
    }
}

namespace Volo.Abp.Domain.Repositories
{
    using Volo.Abp.Domain.Entities;

    public interface IRepository { }

    public interface IReadOnlyRepository<TEntity> : IRepository where TEntity : class, IEntity
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors);
        Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<List<TEntity>> GetPagedListAsync(int skipCount, int maxResultCount, string sorting, bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<long> GetCountAsync(CancellationToken cancellationToken = default);
        Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);
    }

    public interface IReadOnlyRepository<TEntity, TKey> : IReadOnlyRepository<TEntity> where TEntity : class, IEntity<TKey>
    {
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
    }

    public interface IBasicRepository<TEntity> : IReadOnlyRepository<TEntity> where TEntity : class, IEntity
    {
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
    }

    public interface IBasicRepository<TEntity, TKey> : IBasicRepository<TEntity>, IReadOnlyRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false, CancellationToken cancellationToken = default);
    }

    public interface IRepository<TEntity> : IBasicRepository<TEntity> where TEntity : class, IEntity
    {
        Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteDirectAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
    }

    public interface IRepository<TEntity, TKey> : IRepository<TEntity>, IBasicRepository<TEntity, TKey> where TEntity : class, IEntity<TKey> { }

    public interface ISupportsExplicitLoading<TEntity> where TEntity : class, IEntity
    {
        Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression, CancellationToken cancellationToken) where TProperty : class;
    }

    public static class RepositoryAsyncExtensions
    {
        /// <summary>
        /// Each helper here runs EF Core's async queryable methods on the repository's queryable.
        /// The queryable must therefore come from an EF Core provider, because EF Core throws
        /// InvalidOperationException for a provider that is not an IAsyncQueryProvider. ABP's
        /// repositories instead run such queries through its IAsyncQueryableExecuter.
        /// </summary>
        public static async Task<TEntity> FirstOrDefaultAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) where TEntity : class, IEntity
            => await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(await repository.GetQueryableAsync(), predicate, cancellationToken);
        public static async Task<TEntity> FirstOrDefaultAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, CancellationToken cancellationToken = default) where TEntity : class, IEntity
            => await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(await repository.GetQueryableAsync(), cancellationToken);
        public static async Task<TEntity> FirstAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) where TEntity : class, IEntity
            => await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.FirstAsync(await repository.GetQueryableAsync(), predicate, cancellationToken);
        public static async Task<bool> AnyAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) where TEntity : class, IEntity
            => await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AnyAsync(await repository.GetQueryableAsync(), predicate, cancellationToken);
        public static async Task<bool> AnyAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, CancellationToken cancellationToken = default) where TEntity : class, IEntity
            => await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AnyAsync(await repository.GetQueryableAsync(), cancellationToken);
        public static async Task<int> CountAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) where TEntity : class, IEntity
            => await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.CountAsync(await repository.GetQueryableAsync(), predicate, cancellationToken);
        public static async Task<int> CountAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, CancellationToken cancellationToken = default) where TEntity : class, IEntity
            => await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.CountAsync(await repository.GetQueryableAsync(), cancellationToken);
        public static async Task<long> LongCountAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) where TEntity : class, IEntity
            => await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.LongCountAsync(await repository.GetQueryableAsync(), predicate, cancellationToken);
        public static async Task EnsureCollectionLoadedAsync<TEntity, TProperty>(this IBasicRepository<TEntity> repository, TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression, CancellationToken cancellationToken = default) where TEntity : class, IEntity where TProperty : class
        {
            // A repository that does not implement ISupportsExplicitLoading leaves the collection
            // as it is and returns without error, as ABP's extension also does.
            if (repository is ISupportsExplicitLoading<TEntity> loader) await loader.EnsureCollectionLoadedAsync(entity, propertyExpression, cancellationToken);
        }
        public static async Task<List<TEntity>> ToListAsync<TEntity>(this IReadOnlyRepository<TEntity> repository, CancellationToken cancellationToken = default) where TEntity : class, IEntity
            => await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(await repository.GetQueryableAsync(), cancellationToken);
    }
}
