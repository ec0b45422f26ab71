// Stand-in for ABP's Volo.Abp.EntityFrameworkCore (not served here): a DbContext base with the soft-delete and
// tenant query filters, audit fields filled on save, entity-changed events, and the generic repository over it.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.EntityFrameworkCore
{
    public abstract class AbpDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        public IServiceProvider ServiceProvider { get; }
        protected IDataFilter DataFilter => ServiceProvider.GetRequiredService<IDataFilter>();
        protected ICurrentTenant CurrentTenant => ServiceProvider.GetRequiredService<ICurrentTenant>();
        protected bool IsSoftDeleteFilterEnabled => DataFilter.IsEnabled<ISoftDelete>();
        protected bool IsMultiTenantFilterEnabled => DataFilter.IsEnabled<IMultiTenant>();
        protected Guid? CurrentTenantId => CurrentTenant.Id;

        protected AbpDbContext(DbContextOptions<TDbContext> options, IServiceProvider serviceProvider) : base(options)
        {
            ServiceProvider = serviceProvider;
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
            {
                if (entityType.BaseType != null) continue;
                // As ABP's ConfigureValueGenerated: a Guid key is given by the program (IGuidGenerator), never by the
                // database, so an entity with its key already set that is reached through a navigation is added.
                if (typeof(IEntity<Guid>).IsAssignableFrom(entityType.ClrType) && entityType.FindProperty("Id") is { } idProperty
                    && idProperty.PropertyInfo?.IsDefined(typeof(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedAttribute), true) != true)
                    modelBuilder.Entity(entityType.ClrType).Property("Id").ValueGeneratedNever();
                typeof(AbpDbContext<TDbContext>).GetMethod(nameof(ConfigureFilters), BindingFlags.Instance | BindingFlags.NonPublic)!
                    .MakeGenericMethod(entityType.ClrType).Invoke(this, new object[] { modelBuilder });
            }
        }

        private void ConfigureFilters<TEntity>(ModelBuilder modelBuilder) where TEntity : class
        {
            var soft = typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity));
            var tenant = typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity));
            if (!soft && !tenant) return;
            Expression<Func<TEntity, bool>> filter;
            if (soft && tenant)
                filter = e => (!IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, "IsDeleted"))
                    && (!IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, "TenantId") == CurrentTenantId);
            else if (soft)
                filter = e => !IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, "IsDeleted");
            else
                filter = e => !IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, "TenantId") == CurrentTenantId;
            modelBuilder.Entity<TEntity>().HasQueryFilter(filter);
        }

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            var events = ApplyConcepts();
            var domainEvents = TakeDomainEvents();
            var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            await AfterUnitOfWorkAsync(async () =>
            {
                await PublishAsync(events);
                await PublishDomainEventsAsync(domainEvents);
            });
            return result;
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            var events = ApplyConcepts();
            var domainEvents = TakeDomainEvents();
            var result = base.SaveChanges(acceptAllChangesOnSuccess);
            AfterUnitOfWorkAsync(async () =>
            {
                await PublishAsync(events);
                await PublishDomainEventsAsync(domainEvents);
            }).GetAwaiter().GetResult();
            return result;
        }

        /// <summary>
        /// The events of a save are published when the current unit of work has completed (and its transaction is
        /// committed), as ABP publishes them with the unit of work; with no unit of work, at once.
        /// </summary>
        private Task AfterUnitOfWorkAsync(Func<Task> publish)
        {
            // In this stub the events of a save run only once the unit of work has completed, so
            // they fall outside its transaction and a handler that throws cannot undo the save. In
            // ABP, local event handlers run inside the same unit of work, and an exception in one
            // rolls it back.
            var uow = ServiceProvider.GetService<IUnitOfWorkManager>()?.Current;
            if (uow == null || uow.IsCompleted) return publish();
            uow.OnCompleted(publish);
            return Task.CompletedTask;
        }

        /// <summary>The events the tracked aggregates queued (AddLocalEvent/AddDistributedEvent), taken off them.</summary>
        private (List<object> local, List<object> distributed) TakeDomainEvents()
        {
            var local = new List<object>();
            var distributed = new List<object>();
            foreach (var entity in ChangeTracker.Entries().Select(e => e.Entity).OfType<IGeneratesDomainEvents>().ToList())
            {
                local.AddRange(entity.GetLocalEvents());
                distributed.AddRange(entity.GetDistributedEvents());
                entity.ClearLocalEvents();
                entity.ClearDistributedEvents();
            }
            return (local, distributed);
        }

        private async Task PublishDomainEventsAsync((List<object> local, List<object> distributed) events)
        {
            if (events.local.Count > 0)
            {
                var bus = ServiceProvider.GetRequiredService<ILocalEventBus>();
                foreach (var e in events.local) await bus.PublishAsync(e.GetType(), e);
            }
            if (events.distributed.Count > 0)
            {
                var bus = ServiceProvider.GetRequiredService<Volo.Abp.EventBus.Distributed.IDistributedEventBus>();
                foreach (var e in events.distributed) await bus.PublishAsync(e.GetType(), e);
            }
        }

        /// <summary>
        /// The stub fills only the key, creation, modifier, tenant and deletion fields. ABP's
        /// ApplyConcepts also gives an IHasConcurrencyStamp entity a new ConcurrencyStamp when it
        /// is added or modified; here that stamp is left as it is.
        /// </summary>
        private List<object> ApplyConcepts()
        {
            var clock = ServiceProvider.GetRequiredService<IClock>();
            var user = ServiceProvider.GetService<ICurrentUser>();
            var events = new List<object>();
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                var entity = entry.Entity;
                string kind = null;
                switch (entry.State)
                {
                    case EntityState.Added:
                        if (entity is IEntity<Guid> withId && withId.Id == Guid.Empty)
                            entry.Property("Id").CurrentValue = ServiceProvider.GetRequiredService<Volo.Abp.Guids.IGuidGenerator>().Create();
                        if (entity is IHasCreationTime && entry.Metadata.FindProperty("CreationTime") is { } ct && (DateTime)entry.Property("CreationTime").CurrentValue == default)
                            entry.Property("CreationTime").CurrentValue = clock.Now;
                        if (entity is IMayHaveCreator && entry.Metadata.FindProperty("CreatorId") != null && entry.Property("CreatorId").CurrentValue == null)
                            entry.Property("CreatorId").CurrentValue = user?.Id;
                        if (entity is IMultiTenant && entry.Metadata.FindProperty("TenantId") != null && entry.Property("TenantId").CurrentValue == null)
                            entry.Property("TenantId").CurrentValue = CurrentTenant.Id;
                        kind = "Created";
                        break;
                    case EntityState.Modified:
                        SetModification(entry, clock, user);
                        kind = entity is ISoftDelete sd && sd.IsDeleted && entry.Property("IsDeleted").IsModified ? "Deleted" : "Updated";
                        if (kind == "Deleted") SetDeletion(entry, clock, user);
                        break;
                    case EntityState.Deleted:
                        if (entity is ISoftDelete && entry.Metadata.FindProperty("IsDeleted") != null)
                        {
                            entry.State = EntityState.Modified;
                            entry.Property("IsDeleted").CurrentValue = true;
                            SetDeletion(entry, clock, user);
                        }
                        kind = "Deleted";
                        break;
                }
                if (kind != null && entity is IEntity)
                {
                    var type = typeof(EntityChangedEventData<>).Assembly.GetType($"Volo.Abp.Domain.Entities.Events.Entity{kind}EventData`1")!.MakeGenericType(entity.GetType());
                    events.Add(Activator.CreateInstance(type, entity));
                }
            }
            return events;
        }

        private static void SetModification(EntityEntry entry, IClock clock, ICurrentUser user)
        {
            if (entry.Metadata.FindProperty("LastModificationTime") != null) entry.Property("LastModificationTime").CurrentValue = clock.Now;
            if (entry.Metadata.FindProperty("LastModifierId") != null) entry.Property("LastModifierId").CurrentValue = user?.Id;
        }

        private static void SetDeletion(EntityEntry entry, IClock clock, ICurrentUser user)
        {
            if (entry.Metadata.FindProperty("DeletionTime") != null && entry.Property("DeletionTime").CurrentValue == null) entry.Property("DeletionTime").CurrentValue = clock.Now;
            if (entry.Metadata.FindProperty("DeleterId") != null && entry.Property("DeleterId").CurrentValue == null) entry.Property("DeleterId").CurrentValue = user?.Id;
        }

        private async Task PublishAsync(List<object> events)
        {
            if (events.Count == 0) return;
            var bus = ServiceProvider.GetRequiredService<ILocalEventBus>();
            foreach (var e in events) await bus.PublishAsync(e.GetType(), e);
        }
    }

    /// <summary>Gives the repositories the DbContext of the current unit of work, else of their own scope.</summary>
    public interface IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        TDbContext GetDbContext();
        /// <summary>True when no unit of work is open, so a write is saved at once.</summary>
        bool SavesEachCall { get; }
    }

    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IServiceProvider _serviceProvider;
        public UnitOfWorkDbContextProvider(IUnitOfWorkManager unitOfWorkManager, IServiceProvider serviceProvider)
        {
            _unitOfWorkManager = unitOfWorkManager; _serviceProvider = serviceProvider;
        }
        public bool SavesEachCall => _unitOfWorkManager.Current == null;
        public TDbContext GetDbContext() => _unitOfWorkManager.Current?.GetDbContext<TDbContext>() ?? _serviceProvider.GetRequiredService<TDbContext>();
    }

    public class EfCoreRepository<TDbContext, TEntity> : IRepository<TEntity>, ISupportsExplicitLoading<TEntity>, ITransientDependency
        where TDbContext : DbContext where TEntity : class, IEntity
    {
        protected IDbContextProvider<TDbContext> DbContextProvider { get; }
        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider) { DbContextProvider = dbContextProvider; }

        protected TDbContext DbContext => DbContextProvider.GetDbContext();
        protected DbSet<TEntity> DbSet => DbContext.Set<TEntity>();
        public virtual Task<TDbContext> GetDbContextAsync() => Task.FromResult(DbContext);
        public virtual Task<DbSet<TEntity>> GetDbSetAsync() => Task.FromResult(DbSet);

        protected async Task SaveIfAsync(bool autoSave, CancellationToken ct)
        {
            if (autoSave || DbContextProvider.SavesEachCall) await DbContext.SaveChangesAsync(ct);
        }

        public virtual Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbSet);
        /// <summary>
        /// Called with no selectors, the stub returns the plain query, so includeDetails = true
        /// loads nothing extra. ABP instead applies the entity's DefaultWithDetailsFunc from
        /// AbpEntityOptions when one is configured.
        /// </summary>
        public virtual async Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            IQueryable<TEntity> query = await GetQueryableAsync();
            foreach (var selector in propertySelectors ?? Array.Empty<Expression<Func<TEntity, object>>>()) query = query.Include(selector);
            return query;
        }
        /// <summary>With details, a query of <see cref="WithDetailsAsync"/> without selectors: what a custom repository loads with its entities.</summary>
        protected async Task<IQueryable<TEntity>> GetQueryableAsync(bool includeDetails) => includeDetails ? await WithDetailsAsync() : await GetQueryableAsync();
        public virtual async Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default)
            => await (await GetQueryableAsync(includeDetails)).ToListAsync(cancellationToken);
        public virtual async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default)
            => await (await GetQueryableAsync(includeDetails)).Where(predicate).ToListAsync(cancellationToken);
        public virtual async Task<List<TEntity>> GetPagedListAsync(int skipCount, int maxResultCount, string sorting, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            // The stub ignores includeDetails and always pages over the plain query. ABP starts
            // from WithDetailsAsync when includeDetails is true.
            var query = await GetQueryableAsync();
            query = string.IsNullOrWhiteSpace(sorting) ? query : System.Linq.Dynamic.Core.DynamicQueryableExtensions.OrderBy(query, sorting);
            return await query.Skip(skipCount).Take(maxResultCount).ToListAsync(cancellationToken);
        }
        public virtual async Task<long> GetCountAsync(CancellationToken cancellationToken = default) => await (await GetQueryableAsync()).LongCountAsync(cancellationToken);
        public virtual async Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await (await GetQueryableAsync(includeDetails)).Where(predicate).SingleOrDefaultAsync(cancellationToken);
        public virtual async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await FindAsync(predicate, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity));

        /// <summary>As ABP's repositories: an entity with an empty Guid key gets one from the IGuidGenerator when inserted.</summary>
        protected virtual void CheckAndSetId(TEntity entity)
        {
            if (entity is not IEntity<Guid> { Id: var id } || id != Guid.Empty || typeof(TEntity).GetProperty("Id") is not { } idProperty) return;
            // The DbContext (AbpDbContext) carries the application's services.
            var services = DbContext.GetType().GetProperty("ServiceProvider")?.GetValue(DbContext) as IServiceProvider;
            var generator = services?.GetService<Volo.Abp.Guids.IGuidGenerator>() ?? Volo.Abp.Guids.SequentialGuidGenerator.Instance;
            idProperty.SetValue(entity, generator.Create());
        }

        public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            CheckAndSetId(entity);
            var saved = (await DbSet.AddAsync(entity, cancellationToken)).Entity;
            await SaveIfAsync(autoSave, cancellationToken);
            return saved;
        }
        public virtual async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            entities = entities.ToList();
            foreach (var entity in entities) CheckAndSetId(entity);
            await DbSet.AddRangeAsync(entities, cancellationToken);
            await SaveIfAsync(autoSave, cancellationToken);
        }
        public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            if (DbContext.Entry(entity).State == EntityState.Detached) DbContext.Update(entity);
            await SaveIfAsync(autoSave, cancellationToken);
            return entity;
        }
        public virtual async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities) if (DbContext.Entry(entity).State == EntityState.Detached) DbContext.Update(entity);
            await SaveIfAsync(autoSave, cancellationToken);
        }
        public virtual async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            DbSet.Remove(entity);
            await SaveIfAsync(autoSave, cancellationToken);
        }
        public virtual async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            DbSet.RemoveRange(entities);
            await SaveIfAsync(autoSave, cancellationToken);
        }
        public virtual async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default)
            => await DeleteManyAsync(await (await GetQueryableAsync()).Where(predicate).ToListAsync(cancellationToken), autoSave, cancellationToken);
        /// <summary>
        /// The stub loads the matches and removes them through the change tracker and then saves.
        /// Soft delete, audit fields and entity events therefore still apply. ABP's
        /// DeleteDirectAsync issues a single bulk delete in the database, which bypasses the
        /// tracker.
        /// </summary>
        public virtual async Task DeleteDirectAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
            => await DeleteAsync(predicate, true, cancellationToken);

        public async Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression, CancellationToken cancellationToken) where TProperty : class
            => await DbContext.Entry(entity).Collection(propertyExpression).LoadAsync(cancellationToken);
    }

    public class EfCoreRepository<TDbContext, TEntity, TKey> : EfCoreRepository<TDbContext, TEntity>, IRepository<TEntity, TKey>
        where TDbContext : DbContext where TEntity : class, IEntity<TKey>
    {
        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider) : base(dbContextProvider) { }

        public virtual async Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await (await GetQueryableAsync(includeDetails)).Where(e => e.Id.Equals(id)).FirstOrDefaultAsync(cancellationToken);
        public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);
        public virtual async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entity = await FindAsync(id, cancellationToken: cancellationToken);
            if (entity != null) await DeleteAsync(entity, autoSave, cancellationToken);
        }
        public virtual async Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false, CancellationToken cancellationToken = default)
            => await DeleteManyAsync(await (await GetQueryableAsync()).Where(e => ids.Contains(e.Id)).ToListAsync(cancellationToken), autoSave, cancellationToken);
    }

    public static class AbpEfCoreServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the DbContext and a default repository for every entity it maps, unless a custom repository of the
        /// entity (registered before, by convention) serves as its default repository already.
        /// </summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services, Action<IServiceProvider, DbContextOptionsBuilder> configure) where TDbContext : DbContext
        {
            services.AddDbContext<TDbContext>((sp, options) => configure(sp, options));
            services.AddTransient<IDbContextProvider<TDbContext>, UnitOfWorkDbContextProvider<TDbContext>>();
            // The stub always adds default repositories, and does so for every entity with a DbSet
            // property. ABP adds them only when AddDefaultRepositories is called in the
            // registration options, and then only for aggregate roots unless includeAllEntities is
            // set.
            foreach (var entityType in typeof(TDbContext).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)).Select(p => p.PropertyType.GetGenericArguments()[0]))
            {
                services.TryAddTransient(typeof(IRepository<>).MakeGenericType(entityType), typeof(EfCoreRepository<,>).MakeGenericType(typeof(TDbContext), entityType));
                var keyType = entityType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>))?.GetGenericArguments()[0];
                if (keyType == null) continue;
                var repo = typeof(EfCoreRepository<,,>).MakeGenericType(typeof(TDbContext), entityType, keyType);
                services.TryAddTransient(typeof(IRepository<,>).MakeGenericType(entityType, keyType), repo);
                services.TryAddTransient(typeof(IBasicRepository<,>).MakeGenericType(entityType, keyType), repo);
                services.TryAddTransient(typeof(IReadOnlyRepository<,>).MakeGenericType(entityType, keyType), repo);
            }
            return services;
        }
    }
}
