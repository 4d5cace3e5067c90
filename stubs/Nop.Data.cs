// Stand-in for the nopCommerce host (Nop.Data): in-memory repositories that publish the entity events.
using Nop.Core;
using Nop.Core.Events;
using Nop.Services.Events;

namespace Nop.Data
{
    public interface INopDataProvider
    {
    }

    public class NopDataProvider : INopDataProvider
    {
    }

    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task InsertAsync(TEntity entity);
        Task UpdateAsync(TEntity entity);
        Task DeleteAsync(TEntity entity);
    }

    public class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly List<TEntity> _entities = new();
        private readonly IEventPublisher _eventPublisher;

        public MemoryRepository(IEventPublisher eventPublisher)
        {
            _eventPublisher = eventPublisher;
        }

        public IQueryable<TEntity> Table
        {
            get
            {
                // Table is a copy taken under the lock, so a query never sees later inserts,
                // unlike nopCommerce, whose Table is a database query run when enumerated.
                lock (_entities)
                    return _entities.ToList().AsQueryable();
            }
        }

        public async Task InsertAsync(TEntity entity)
        {
            lock (_entities)
            {
                entity.Id = _entities.Select(e => e.Id).DefaultIfEmpty().Max() + 1;
                _entities.Add(entity);
            }

            await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
        }

        /// <summary>Entities are kept by reference, so an update only publishes its event</summary>
        public async Task UpdateAsync(TEntity entity)
        {
            await _eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
        }

        public async Task DeleteAsync(TEntity entity)
        {
            lock (_entities)
                _entities.Remove(entity);

            await _eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
        }
    }

    public static class AsyncIQueryableExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => Task.FromResult(source.ToList());
    }
}
