// Stand-in for ABP's Timing, Guids, Json, Caching, Users, EventBus, BackgroundJobs, BackgroundWorkers and Threading
// packages (not served here): the members the callers use, behaving as ABP documents them, all in-process.
using System.Security.Claims;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Uow;

namespace Volo.Abp.Timing
{
    public interface IClock { DateTime Now { get; } DateTimeKind Kind { get; } bool SupportsMultipleTimezone { get; } DateTime Normalize(DateTime dateTime); }
    public class Clock : IClock, ISingletonDependency
    {
        public DateTime Now => DateTime.Now;
        public DateTimeKind Kind => DateTimeKind.Unspecified;
        public bool SupportsMultipleTimezone => false;
        public DateTime Normalize(DateTime dateTime) => dateTime;
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator { Guid Create(); }
    public class SequentialGuidGenerator : IGuidGenerator, ISingletonDependency
    {
        public static SequentialGuidGenerator Instance { get; } = new();
        public Guid Create() => Guid.CreateVersion7();
    }
}

namespace Volo.Abp.Json
{
    public interface IJsonSerializer
    {
        string Serialize(object obj, bool camelCase = true, bool indented = false);
        T Deserialize<T>(string jsonString, bool camelCase = true);
        object Deserialize(Type type, string jsonString, bool camelCase = true);
    }
    public class NewtonsoftJsonSerializer : IJsonSerializer, ITransientDependency
    {
        private static Newtonsoft.Json.JsonSerializerSettings Settings(bool camelCase, bool indented = false) => new()
        {
            ContractResolver = camelCase ? new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() : new Newtonsoft.Json.Serialization.DefaultContractResolver(),
            Formatting = indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None,
            ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
        };
        public string Serialize(object obj, bool camelCase = true, bool indented = false) => Newtonsoft.Json.JsonConvert.SerializeObject(obj, Settings(camelCase, indented));
        public T Deserialize<T>(string jsonString, bool camelCase = true) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(jsonString, Settings(camelCase));
        public object Deserialize(Type type, string jsonString, bool camelCase = true) => Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString, type, Settings(camelCase));
    }
}

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem> : IDistributedCache<TCacheItem, string> where TCacheItem : class { }
    public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        Task<TCacheItem> GetAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
        Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions options = null, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
        Task<TCacheItem> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
        Task RemoveAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
    }

    /// <summary>Typed cache over the memory distributed cache; items are stored as JSON under the item type's name.</summary>
    public class DistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        private readonly IDistributedCache _cache;
        public DistributedCache(IDistributedCache cache) { _cache = cache; }
        /// <summary>
        /// Entries are stored under the item type's full name and the key, joined by a colon. ABP
        /// instead normalizes keys to the form c:{cache name},k:{prefix}{key}.
        /// </summary>
        private static string Key(TCacheKey key) => $"{typeof(TCacheItem).FullName}:{key}";
        /// <summary>
        /// The hideErrors and considerUow arguments are ignored in this stub, so a failing cache
        /// call throws. ABP by default logs such an error and returns null, and with considerUow
        /// set it keeps values in the unit of work until that completes.
        /// </summary>
        public async Task<TCacheItem> GetAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
        {
            var value = await _cache.GetStringAsync(Key(key), token);
            return value == null ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<TCacheItem>(value);
        }
        public Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions options = null, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
            => _cache.SetStringAsync(Key(key), Newtonsoft.Json.JsonConvert.SerializeObject(value), options ?? new DistributedCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(20) }, token);
        /// <summary>
        /// Two callers that miss the same key at once can both run the factory here. ABP runs the
        /// lookup and the factory under a lock.
        /// </summary>
        public async Task<TCacheItem> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
        {
            var value = await GetAsync(key, hideErrors, considerUow, token);
            if (value != null) return value;
            value = await factory();
            await SetAsync(key, value, optionsFactory?.Invoke(), hideErrors, considerUow, token);
            return value;
        }
        public Task RemoveAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default) => _cache.RemoveAsync(Key(key), token);
    }
    public class DistributedCache<TCacheItem> : DistributedCache<TCacheItem, string>, IDistributedCache<TCacheItem> where TCacheItem : class
    {
        public DistributedCache(IDistributedCache cache) : base(cache) { }
    }
}

namespace Volo.Abp.Security.Claims
{
    public static class AbpClaimTypes
    {
        public const string UserId = ClaimTypes.NameIdentifier;
        public const string UserName = ClaimTypes.Name;
        public const string Name = ClaimTypes.GivenName;
        public const string SurName = ClaimTypes.Surname;
        public const string TenantId = "tenantid";
        public const string Email = ClaimTypes.Email;
        public const string Role = ClaimTypes.Role;
    }

    public interface ICurrentPrincipalAccessor { ClaimsPrincipal Principal { get; } }
}

namespace Volo.Abp.Users
{
    using Volo.Abp.Security.Claims;

    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
        string UserName { get; }
        string Name { get; }
        string SurName { get; }
        string Email { get; }
        Guid? TenantId { get; }
        string[] Roles { get; }
        Claim FindClaim(string claimType);
    }

    /// <summary>The user of the current request, read from its claims.</summary>
    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        private readonly ICurrentPrincipalAccessor _principalAccessor;
        public CurrentUser(ICurrentPrincipalAccessor principalAccessor) { _principalAccessor = principalAccessor; }
        private string Value(string type) => _principalAccessor.Principal?.FindFirst(type)?.Value;
        private static Guid? ToGuid(string value) => Guid.TryParse(value, out var id) ? id : null;
        public bool IsAuthenticated => Id.HasValue;
        public Guid? Id => ToGuid(Value(AbpClaimTypes.UserId));
        public string UserName => Value(AbpClaimTypes.UserName);
        public string Name => Value(AbpClaimTypes.Name);
        public string SurName => Value(AbpClaimTypes.SurName);
        public string Email => Value(AbpClaimTypes.Email);
        public Guid? TenantId => ToGuid(Value(AbpClaimTypes.TenantId));
        public string[] Roles => _principalAccessor.Principal?.FindAll(AbpClaimTypes.Role).Select(c => c.Value).ToArray() ?? Array.Empty<string>();
        public Claim FindClaim(string claimType) => _principalAccessor.Principal?.FindFirst(claimType);
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser) => currentUser.Id ?? throw new AbpException("The current user is not signed in.");
        public static string GetFullName(this ICurrentUser currentUser) => $"{currentUser.SurName}{currentUser.Name}".Trim() is { Length: > 0 } n ? n : currentUser.UserName;
    }
}

namespace Volo.Abp.Domain.Entities.Events
{
    public class EntityEventData<TEntity> { public TEntity Entity { get; } public EntityEventData(TEntity entity) { Entity = entity; } }
    public class EntityChangedEventData<TEntity> : EntityEventData<TEntity> { public EntityChangedEventData(TEntity entity) : base(entity) { } }
    public class EntityCreatedEventData<TEntity> : EntityChangedEventData<TEntity> { public EntityCreatedEventData(TEntity entity) : base(entity) { } }
    public class EntityUpdatedEventData<TEntity> : EntityChangedEventData<TEntity> { public EntityUpdatedEventData(TEntity entity) : base(entity) { } }
    public class EntityDeletedEventData<TEntity> : EntityChangedEventData<TEntity> { public EntityDeletedEventData(TEntity entity) : base(entity) { } }
}

namespace Volo.Abp.EventBus
{
    public interface IEventHandler { }
    public interface ILocalEventHandler<in TEvent> : IEventHandler { Task HandleEventAsync(TEvent eventData); }
    public interface IEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true);
    }

    /// <summary>
    /// Delivers an event in-process to the registered handlers of its type or of a base type, each in its own scope and unit of work,
    /// once the current unit of work has completed (at once when there is none or onUnitOfWorkComplete is false).
    /// </summary>
    public abstract class InProcessEventBus : IEventBus
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly HandlerRegistry _registry;
        private readonly Type _handlerInterface;
        protected InProcessEventBus(IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager, HandlerRegistry registry, Type handlerInterface)
        {
            _scopeFactory = scopeFactory; _unitOfWorkManager = unitOfWorkManager; _registry = registry; _handlerInterface = handlerInterface;
        }

        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class => PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete);

        public virtual async Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true)
        {
            var current = _unitOfWorkManager.Current;
            // While a unit of work is open, ABP's local bus publishes the event as part of
            // completing it, before the commit and inside that unit of work. Here handlers run
            // only after it has completed and committed, each in a fresh scope and unit of work.
            if (onUnitOfWorkComplete && current != null && !current.IsCompleted) { current.OnCompleted(() => PublishAsync(eventType, eventData, false)); return; }
            PublishedEvents.Enqueue(eventData);
            foreach (var (handlerType, handledType) in _registry.Find(_handlerInterface, eventType))
            {
                using var scope = _scopeFactory.CreateScope();
                using var uow = _unitOfWorkManager.Begin(scope.ServiceProvider);
                var handler = scope.ServiceProvider.GetRequiredService(handlerType);
                var method = _handlerInterface.MakeGenericType(handledType).GetMethod("HandleEventAsync")!;
                // A handler that throws here stops delivery to the handlers after it. ABP tries
                // every handler and rethrows the collected exceptions afterwards.
                await (Task)method.Invoke(handler, new[] { eventData })!;
                await uow.CompleteAsync();
            }
        }

        /// <summary>Every event published in this process, newest last.</summary>
        public System.Collections.Concurrent.ConcurrentQueue<object> PublishedEvents { get; } = new();
    }

    /// <summary>The handler classes found among the registered services.</summary>
    public class HandlerRegistry
    {
        public List<Type> HandlerTypes { get; } = new();
        public IEnumerable<(Type handler, Type handled)> Find(Type handlerInterface, Type eventType)
        {
            foreach (var type in HandlerTypes)
                foreach (var i in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterface))
                    if (i.GetGenericArguments()[0].IsAssignableFrom(eventType)) yield return (type, i.GetGenericArguments()[0]);
        }
    }
}

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventBus : IEventBus { }
    public class LocalEventBus : InProcessEventBus, ILocalEventBus, ISingletonDependency
    {
        public LocalEventBus(IServiceScopeFactory scopeFactory, IUnitOfWorkManager uowManager, HandlerRegistry registry)
            : base(scopeFactory, uowManager, registry, typeof(ILocalEventHandler<>)) { }
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent> : IEventHandler { Task HandleEventAsync(TEvent eventData); }
    public interface IDistributedEventBus : IEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class;
    }
    /// <summary>Stands in for a message broker with no outbox (so useOutbox changes nothing): events are delivered in-process to the distributed handlers.</summary>
    public class DistributedEventBus : InProcessEventBus, IDistributedEventBus, ISingletonDependency
    {
        public DistributedEventBus(IServiceScopeFactory scopeFactory, IUnitOfWorkManager uowManager, HandlerRegistry registry)
            : base(scopeFactory, uowManager, registry, typeof(IDistributedEventHandler<>)) { }
        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class
            => PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete);
    }
}

namespace Volo.Abp.BackgroundJobs
{
    public interface IBackgroundJob<in TArgs> { void Execute(TArgs args); }
    public interface IAsyncBackgroundJob<in TArgs> { Task ExecuteAsync(TArgs args); }
    public enum BackgroundJobPriority : byte { Low = 5, BelowNormal = 10, Normal = 15, AboveNormal = 20, High = 25 }

    public abstract class BackgroundJob<TArgs> : IBackgroundJob<TArgs>, ITransientDependency
    {
        public ILogger<BackgroundJob<TArgs>> Logger { get; set; } = NullLogger<BackgroundJob<TArgs>>.Instance;
        public abstract void Execute(TArgs args);
    }

    public abstract class AsyncBackgroundJob<TArgs> : IAsyncBackgroundJob<TArgs>, ITransientDependency
    {
        public ILogger<AsyncBackgroundJob<TArgs>> Logger { get; set; } = NullLogger<AsyncBackgroundJob<TArgs>>.Instance;
        public abstract Task ExecuteAsync(TArgs args);
    }

    public interface IBackgroundJobManager
    {
        Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null);
    }

    /// <summary>
    /// Runs each job in-process, in its own scope and unit of work, once the unit of work that queued it has completed
    /// (at once when there is none); a failing job is logged.
    /// </summary>
    public class InProcessBackgroundJobManager : IBackgroundJobManager, ISingletonDependency
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly ILogger<InProcessBackgroundJobManager> _logger;
        public InProcessBackgroundJobManager(IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager, ILogger<InProcessBackgroundJobManager> logger)
        {
            _scopeFactory = scopeFactory; _unitOfWorkManager = unitOfWorkManager; _logger = logger;
        }
        public JobTypes Jobs { get; set; }

        /// <summary>
        /// Priority and delay are ignored here. ABP's default manager stores the job, and a worker
        /// runs it later, after any delay and in priority order, retrying it when it fails; here a
        /// failure is only logged.
        /// </summary>
        public async Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
        {
            var id = Guid.NewGuid().ToString();
            // As a stored job runs once the unit of work that queued it is committed, so does this one.
            var current = _unitOfWorkManager.Current;
            if (current != null && !current.IsCompleted) current.OnCompleted(() => RunAsync(args));
            else await RunAsync(args);
            return id;
        }

        private async Task RunAsync<TArgs>(TArgs args)
        {
            using var scope = _scopeFactory.CreateScope();
            var jobs = scope.ServiceProvider.GetRequiredService<JobTypes>().For(typeof(TArgs)).ToList();
            if (jobs.Count == 0) throw new AbpException($"No background job for {typeof(TArgs).FullName}");
            try
            {
                using var uow = _unitOfWorkManager.Begin(scope.ServiceProvider);
                var job = scope.ServiceProvider.GetRequiredService(jobs[0]);
                if (job is IAsyncBackgroundJob<TArgs> asyncJob) await asyncJob.ExecuteAsync(args);
                else ((IBackgroundJob<TArgs>)job).Execute(args);
                await uow.CompleteAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Background job {Job} failed", jobs[0].Name);
            }
        }
    }

    public class JobTypes
    {
        public List<Type> Types { get; } = new();
        public IEnumerable<Type> For(Type argsType) => Types.Where(t => t.GetInterfaces().Any(i => i.IsGenericType
            && (i.GetGenericTypeDefinition() == typeof(IAsyncBackgroundJob<>) || i.GetGenericTypeDefinition() == typeof(IBackgroundJob<>))
            && i.GetGenericArguments()[0] == argsType));
    }
}

namespace Volo.Abp.Threading
{
    /// <summary>Calls <see cref="Elapsed"/> every <see cref="Period"/> milliseconds, once at start when <see cref="RunOnStart"/>.</summary>
    public class AbpAsyncTimer : ITransientDependency
    {
        public Func<AbpAsyncTimer, Task> Elapsed { get; set; } = _ => Task.CompletedTask;
        public int Period { get; set; }
        public bool RunOnStart { get; set; }
        public ILogger<AbpAsyncTimer> Logger { get; set; } = NullLogger<AbpAsyncTimer>.Instance;
        private Timer _timer;
        private volatile bool _running;

        public async Task StartAsync()
        {
            _running = true;
            if (RunOnStart) await TickAsync();
            _timer = new Timer(_ => _ = TickAsync(), null, Period, Period);
        }

        public void Stop()
        {
            _running = false;
            _timer?.Dispose();
            _timer = null;
        }

        private readonly SemaphoreSlim _gate = new(1, 1);
        private async Task TickAsync()
        {
            if (!_running || !await _gate.WaitAsync(0)) return;
            try { await Elapsed(this); }
            catch (Exception ex) { Logger.LogError(ex, "Timer tick failed"); }
            finally { _gate.Release(); }
        }
    }
}

namespace Volo.Abp.BackgroundWorkers
{
    using Volo.Abp.Threading;

    public interface IBackgroundWorker : ISingletonDependency { Task StartAsync(CancellationToken cancellationToken = default); Task StopAsync(CancellationToken cancellationToken = default); }

    public class AbpBackgroundWorkerOptions { public bool IsEnabled { get; set; } = true; }

    public abstract class BackgroundWorkerBase : IBackgroundWorker
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }
        public IServiceProvider ServiceProvider { get; set; }
        protected ILoggerFactory LoggerFactory => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>();
        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILogger>(provider => LoggerFactory?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance);
        public virtual Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public virtual Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    public class PeriodicBackgroundWorkerContext
    {
        public IServiceProvider ServiceProvider { get; }
        public CancellationToken CancellationToken { get; }
        public PeriodicBackgroundWorkerContext(IServiceProvider serviceProvider, CancellationToken cancellationToken = default)
        {
            ServiceProvider = serviceProvider; CancellationToken = cancellationToken;
        }
    }

    /// <summary>Runs <see cref="DoWorkAsync"/> on each tick of its timer, in a new scope and unit of work.</summary>
    public abstract class AsyncPeriodicBackgroundWorkerBase : BackgroundWorkerBase
    {
        protected IServiceScopeFactory ServiceScopeFactory { get; }
        protected AbpAsyncTimer Timer { get; }

        protected AsyncPeriodicBackgroundWorkerBase(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        {
            ServiceScopeFactory = serviceScopeFactory;
            Timer = timer;
            Timer.Elapsed = _ => DoWorkInScopeAsync();
        }

        public override async Task StartAsync(CancellationToken cancellationToken = default) => await Timer.StartAsync();
        public override Task StopAsync(CancellationToken cancellationToken = default) { Timer.Stop(); return Task.CompletedTask; }

        private async Task DoWorkInScopeAsync()
        {
            using var scope = ServiceScopeFactory.CreateScope();
            using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(scope.ServiceProvider);
            await DoWorkAsync(new PeriodicBackgroundWorkerContext(scope.ServiceProvider));
            await uow.CompleteAsync();
        }

        protected abstract Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext);
    }

    public interface IBackgroundWorkerManager
    {
        Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default);
        Task StopAsync(CancellationToken cancellationToken = default);
    }

    public class BackgroundWorkerManager : IBackgroundWorkerManager, ISingletonDependency, IDisposable
    {
        private readonly List<IBackgroundWorker> _workers = new();
        private readonly AbpBackgroundWorkerOptions _options;
        public BackgroundWorkerManager(IOptions<AbpBackgroundWorkerOptions> options) { _options = options.Value; }
        public async Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default)
        {
            _workers.Add(worker);
            if (_options.IsEnabled) await worker.StartAsync(cancellationToken);
        }
        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            foreach (var worker in _workers) await worker.StopAsync(cancellationToken);
        }
        public void Dispose() => StopAsync().GetAwaiter().GetResult();
    }

    public static class BackgroundWorkersApplicationInitializationContextExtensions
    {
        public static async Task<ApplicationInitializationContext> AddBackgroundWorkerAsync<TWorker>(this ApplicationInitializationContext context, CancellationToken cancellationToken = default) where TWorker : IBackgroundWorker
        {
            await context.ServiceProvider.GetRequiredService<IBackgroundWorkerManager>().AddAsync(context.ServiceProvider.GetRequiredService<TWorker>(), cancellationToken);
            return context;
        }
    }
}
