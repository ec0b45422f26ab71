// Stand-in for ABP's Volo.Abp.Uow (not served here): an ambient unit of work that owns the DbContexts used inside
// it and saves them when it completes.
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
    public class UnitOfWorkAttribute : Attribute
    {
        public bool? IsTransactional { get; set; }
        public bool IsDisabled { get; set; }
        public UnitOfWorkAttribute() { }
        public UnitOfWorkAttribute(bool isTransactional) { IsTransactional = isTransactional; }
    }

    public interface IUnitOfWork : IDisposable
    {
        Guid Id { get; }
        IUnitOfWork Outer { get; }
        IServiceProvider ServiceProvider { get; }
        bool IsCompleted { get; }
        Task SaveChangesAsync(CancellationToken cancellationToken = default);
        Task CompleteAsync(CancellationToken cancellationToken = default);
        Task RollbackAsync(CancellationToken cancellationToken = default);
        TDbContext GetDbContext<TDbContext>() where TDbContext : DbContext;
        /// <summary>Runs the handler after the unit of work has completed and committed.</summary>
        void OnCompleted(Func<Task> handler);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork Current { get; }
        IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
        /// <summary>Begins a unit of work on the given scope's services (its DbContexts are that scope's).</summary>
        IUnitOfWork Begin(IServiceProvider scopeServices, bool isTransactional = false);
    }

    /// <summary>
    /// A unit of work. Its DbContexts come from its service scope; completing it saves them and, when it is
    /// transactional, commits their transactions, which disposing it uncompleted rolls back.
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        private readonly UnitOfWorkManager _manager;
        private readonly IServiceScope _ownScope;
        private readonly List<DbContext> _dbContexts = new();
        private readonly List<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction> _transactions = new();
        private readonly Queue<Func<Task>> _completedHandlers = new();
        public bool IsTransactional { get; }
        public Guid Id { get; } = Guid.NewGuid();
        public IUnitOfWork Outer { get; }
        public IServiceProvider ServiceProvider { get; }
        public bool IsCompleted { get; private set; }
        private bool _disposed;

        internal UnitOfWork(UnitOfWorkManager manager, IUnitOfWork outer, IServiceProvider services, IServiceScope ownScope, bool isTransactional)
        {
            _manager = manager; Outer = outer; ServiceProvider = services; _ownScope = ownScope; IsTransactional = isTransactional;
        }

        public void OnCompleted(Func<Task> handler) => _completedHandlers.Enqueue(handler);

        public TDbContext GetDbContext<TDbContext>() where TDbContext : DbContext
        {
            var context = ServiceProvider.GetRequiredService<TDbContext>();
            if (_dbContexts.Contains(context)) return context;
            _dbContexts.Add(context);
            if (IsTransactional && context.Database.CurrentTransaction == null) _transactions.Add(context.Database.BeginTransaction());
            return context;
        }

        public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            foreach (var context in _dbContexts.ToList()) await context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// A second CompleteAsync saves again and runs any newly queued handlers here. ABP throws
        /// when completion is requested twice.
        /// </summary>
        public async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            await SaveChangesAsync(cancellationToken);
            foreach (var transaction in _transactions) await transaction.CommitAsync(cancellationToken);
            _transactions.Clear();
            IsCompleted = true;
            while (_completedHandlers.TryDequeue(out var handler)) await handler();
        }

        /// <summary>
        /// Only the change trackers are cleared here, and the transactions stay open until Dispose.
        /// ABP's rollback also rolls back the database transactions.
        /// </summary>
        public Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            foreach (var context in _dbContexts) context.ChangeTracker.Clear();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (!IsCompleted) foreach (var context in _dbContexts) context.ChangeTracker.Clear();
            foreach (var transaction in _transactions) transaction.Dispose();
            _manager.SetCurrent(Outer);
            _ownScope?.Dispose();
        }
    }

    /// <summary>An inner unit of work: it runs inside the outer one, which saves.</summary>
    internal class ChildUnitOfWork : IUnitOfWork
    {
        private readonly IUnitOfWork _parent;
        public ChildUnitOfWork(IUnitOfWork parent) { _parent = parent; }
        public Guid Id => _parent.Id;
        public IUnitOfWork Outer => _parent.Outer;
        public IServiceProvider ServiceProvider => _parent.ServiceProvider;
        public bool IsCompleted { get; private set; }
        public Task SaveChangesAsync(CancellationToken cancellationToken = default) => _parent.SaveChangesAsync(cancellationToken);
        public Task CompleteAsync(CancellationToken cancellationToken = default) { IsCompleted = true; return Task.CompletedTask; }
        public Task RollbackAsync(CancellationToken cancellationToken = default) => _parent.RollbackAsync(cancellationToken);
        public TDbContext GetDbContext<TDbContext>() where TDbContext : DbContext => _parent.GetDbContext<TDbContext>();
        public void OnCompleted(Func<Task> handler) => _parent.OnCompleted(handler);
        public void Dispose() { }
    }

    public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
    {
        private static readonly AsyncLocal<IUnitOfWork> Ambient = new();
        private readonly IServiceScopeFactory _scopeFactory;
        public UnitOfWorkManager(IServiceScopeFactory scopeFactory) { _scopeFactory = scopeFactory; }
        public IUnitOfWork Current => Ambient.Value;
        internal void SetCurrent(IUnitOfWork unitOfWork) => Ambient.Value = unitOfWork;

        public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false)
        {
            if (!requiresNew && Current != null) return new ChildUnitOfWork(Current);
            var scope = _scopeFactory.CreateScope();
            var uow = new UnitOfWork(this, Current, scope.ServiceProvider, scope, isTransactional);
            Ambient.Value = uow;
            return uow;
        }

        public IUnitOfWork Begin(IServiceProvider scopeServices, bool isTransactional = false)
        {
            var uow = new UnitOfWork(this, Current, scopeServices, null, isTransactional);
            Ambient.Value = uow;
            return uow;
        }
    }
}
