/*
 * Provides create, read, update and delete operations for one entity type over an Entity Framework
 * Core context, and reports every write back to the owning repository. Every read starts from
 * GetQueryableDbSet, which lets the caller reshape the query before filtering, ordering and
 * materialising. Every create and update passes its entities through ApplyAutoUpdater before the
 * save, using the updaters kept in _autoUpdaters. The repository hears OnEntitiesSaved then
 * OnEntitiesCreated or OnEntitiesUpdated after a save, and OnEntitiesDeleting before a removal.
 * Updates always re-query after saving, so callers get the state the database now returns.
 */
using System.Data;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Aldavo.Environment.Abstractions.Helpers;
using Aldavo.Environment.Abstractions.Models;
using Aldavo.Environment.Helpers.Reflector;

namespace Aldavo.Environment.Abstractions.DefaultOps;

/// <summary>
/// One instance is bound to one context and one repository, so all the reads and writes it makes
/// share that context's change tracker and unit of work.
/// </summary>
public class DefaultOps<TEntity, TDbContext> : IDefaultOps<TEntity>
    where TEntity : class
    where TDbContext : DbContext
{
    /// <summary>
    /// Shared by every method, so an entity loaded by a Find call is the same tracked instance that
    /// a later update or delete in this class marks and saves.
    /// </summary>
    private readonly TDbContext _dbContext;
    /// <summary>
    /// Registered through AddAutoUpdate and applied in insertion order on every create and update;
    /// nothing removes entries, and deletes never run them.
    /// </summary>
    private readonly List<EntityAutoUpdater<TEntity>> _autoUpdaters = new();
    /// <summary>
    /// Name of the single key property, looked up once at construction; null or empty means the
    /// entity has no single-column key.
    /// </summary>
    private readonly string _primaryKeyPropertyName;
    /// <summary>
    /// Receives the save, create, update and deleting notifications; it is always called after
    /// SaveChanges for writes and before SaveChanges for deletes.
    /// </summary>
    private readonly IAbstractedRepository<TEntity> _repository;

    /// <summary>
    /// The key name is resolved here, so a missing or composite key shows up later as an exception
    /// in GetEntityKey rather than at construction.
    /// </summary>
    public DefaultOps(TDbContext dbContext, IAbstractedRepository<TEntity> repository)
    {
        _repository = repository;
        _dbContext = dbContext;
        _primaryKeyPropertyName =
            EntityKeyPropertyCache.GetPrimaryKeyPropertyName<TEntity, TDbContext>(dbContext);
    }

    /// <summary>
    /// True only when the cache returned a non-empty key property name.
    /// </summary>
    private bool HasPrimaryKeyProperty =>
        !string.IsNullOrEmpty(_primaryKeyPropertyName);

    /// <summary>
    /// Reads the key by reflection on the entity's runtime type and demands that T match the stored
    /// type exactly; no conversion is attempted.
    /// </summary>
    public T? GetEntityKey<T>(TEntity entity)
    {
        if (!HasPrimaryKeyProperty)
            throw new InvalidOperationException(typeof(TEntity).FullName +
                                                " doesn't have a unique primary Key");

        // If the runtime type has no property with the cached name, GetProperty returns null and
        // the conditional access yields null, which ends in the "key is null" exception below.
        var value = entity
            .GetType()
            .GetProperty(_primaryKeyPropertyName)
            ?.GetValue(entity, null);
        // Three outcomes: a value of type T is returned; a value of another type throws
        // StrongTypingException, e.g. an int key read as long; a null value throws a plain
        // Exception.
        return value is T key
            ? key
            : value != null
                ? throw new StrongTypingException(
                    $"{typeof(TEntity).FullName} has not key of type {typeof(T).FullName}. Returned key is of type {value.GetType().FullName}")
                : throw new Exception(typeof(TEntity).FullName + " returned key is null");
    }

    /// <summary>
    /// Untyped form: reads the key on the entity's runtime type, and gives null when that type has
    /// no property of the key's name.
    /// </summary>
    public object GetEntityKey(TEntity entity)
    {
        if (!HasPrimaryKeyProperty)
            throw new InvalidOperationException(typeof(TEntity).FullName +
                                                " doesn't have a unique primary Key");

        return entity.GetType().GetProperty(_primaryKeyPropertyName)?.GetValue(entity, null);
    }

    /// <summary>
    /// Loads every row of the set, or of the reshaped query when queryConfig is given, into an
    /// array in one round trip.
    /// </summary>
    public async Task<IEnumerable<TEntity>> GetAllAsync() => 
        await GetQueryableDbSet().ToArrayAsync();
    public async Task<IEnumerable<TEntity>> GetAllAsync(Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig) =>
        await GetQueryableDbSet(queryConfig).ToArrayAsync();
    public IEnumerable<TEntity> GetAll() => GetQueryableDbSet().ToArray();
    public IEnumerable<TEntity> GetAll(Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig) => 
        GetQueryableDbSet(queryConfig).ToArray();
    public async Task<IEnumerable<TEntity>> GetAllEntitiesAsync(Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null) =>
        await GetQueryableDbSet(queryConfig).ToArrayAsync();
    public IEnumerable<TEntity> GetAllEntities(Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null) =>
        GetQueryableDbSet(queryConfig).ToArray();

    /// <summary>
    /// The selector is a delegate, not an expression, so full entities are loaded first and the
    /// projection runs in memory on the array.
    /// </summary>
    public async Task<IEnumerable<TResult>> SelectAllAsync<TResult>(Func<TEntity, TResult> selector) => 
        (await GetQueryableDbSet()
            .ToArrayAsync())
            .Select(selector)
            .ToArray();
    public async Task<IEnumerable<TResult>> SelectAllAsync<TResult>(Func<TEntity, TResult> selector, Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig) =>
        (await GetQueryableDbSet(queryConfig)
            .ToArrayAsync())
            .Select(selector)
            .ToArray();
    /// <summary>
    /// AsEnumerable switches to in-memory LINQ, so the query sent to the database is the
    /// unprojected one and the selector runs per loaded entity.
    /// </summary>
    public IEnumerable<TResult> SelectAll<TResult>(Func<TEntity, TResult> selector) => 
        GetQueryableDbSet()
            .AsEnumerable()
            .Select(selector)
            .ToArray();
    public IEnumerable<TResult> SelectAll<TResult>(Func<TEntity, TResult> selector, Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig) => 
        GetQueryableDbSet(queryConfig)
            .AsEnumerable()
            .Select(selector)
            .ToArray();

    /// <summary>
    /// The predicate is an expression, so the filter is translated into the database query;
    /// queryConfig, when given, is applied before the filter. A null predicate means no filter.
    /// </summary>
    public async Task<IEnumerable<TEntity>> FindManyAsync(Expression<Func<TEntity, bool>> predicate) =>
        await GetQueryableDbSet()
            .Where(predicate ?? (_ => true))
            .ToArrayAsync();
    public async Task<IEnumerable<TEntity>> FindManyAsync(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig) =>
        await GetQueryableDbSet(queryConfig)
            .Where(predicate ?? (_ => true))
            .ToArrayAsync();
    /// <summary>
    /// Both parts of the specification are optional: with no predicate every row of the query is
    /// read, and with no order fields the database order is kept.
    /// </summary>
    public async Task<IEnumerable<TEntity>> FindManyAsync(SmartSpecification<TEntity> smartSpecification, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null)
    {
        var entities = smartSpecification.SmartPredicate is null
            ? GetQueryableDbSet(queryConfig)
            : GetQueryableDbSet(queryConfig).Where(smartSpecification.SmartPredicate);
        // Order fields are joined into one dynamic LINQ ordering string, e.g. ["Name", "Age desc"]
        // becomes "Name, Age desc"; each entry must name a member that System.Linq.Dynamic.Core
        // can parse.
        if (smartSpecification.SmartOrderByFields.Any())
            entities = entities.OrderBy(string.Join(", ", smartSpecification.SmartOrderByFields));
        return await entities.ToArrayAsync();
    }
    public IEnumerable<TEntity> FindMany(Expression<Func<TEntity, bool>> predicate) => 
        GetQueryableDbSet()
            .Where(predicate ?? (_ => true))
            .ToArray();
    public IEnumerable<TEntity> FindMany(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig) => 
        GetQueryableDbSet(queryConfig)
            .Where(predicate ?? (_ => true))
            .ToArray();
    /// <summary>
    /// Same steps as the asynchronous version: reshape, optional filter, optional dynamic ordering,
    /// then materialise.
    /// </summary>
    public IEnumerable<TEntity> FindMany(SmartSpecification<TEntity> smartSpecification, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null)
    {
        var entities = smartSpecification.SmartPredicate is null
            ? GetQueryableDbSet(queryConfig)
            : GetQueryableDbSet(queryConfig).Where(smartSpecification.SmartPredicate);
        if (smartSpecification.SmartOrderByFields.Any())
            entities = entities.OrderBy(string.Join(", ", smartSpecification.SmartOrderByFields));
        
        return entities.ToArray();
    }
    
    /// <summary>
    /// Filtering happens in the database, while the Func selector runs on the materialised
    /// entities.
    /// </summary>
    public async Task<IEnumerable<TResult>> SelectManyAsync<TResult>(Expression<Func<TEntity, bool>> predicate, Func<TEntity, TResult> selector) =>
        (await GetQueryableDbSet()
            .Where(predicate ?? (_ => true))
            .ToArrayAsync())
            .Select(selector)
            .ToArray();
    public async Task<IEnumerable<TResult>> SelectManyAsync<TResult>(
        Expression<Func<TEntity, bool>> predicate, 
        Func<TEntity, TResult> selector, 
        Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig
    ) => (await GetQueryableDbSet(queryConfig)
            .Where(predicate ?? (_ => true))
            .ToArrayAsync())
            .Select(selector)
            .ToArray();
    public IEnumerable<TResult> SelectMany<TResult>(
        Expression<Func<TEntity, bool>> predicate, 
        Func<TEntity, TResult> selector
    ) => GetQueryableDbSet()
            .Where(predicate ?? (_ => true))
            .AsEnumerable()
            .Select(selector)
            .ToArray();
    public IEnumerable<TResult> SelectMany<TResult>(
        Expression<Func<TEntity, bool>> predicate, 
        Func<TEntity, TResult> selector, 
        Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig
    ) => GetQueryableDbSet(queryConfig)
            .Where(predicate ?? (_ => true))
            .AsEnumerable()
            .Select(selector)
            .ToArray();

    /// <summary>
    /// Returns the first match or null; with no ordering applied, which of several matching rows
    /// comes back depends on the order the database returns.
    /// </summary>
    public async Task<TEntity?> FindOneAsync(Expression<Func<TEntity, bool>> predicate) =>
        await GetQueryableDbSet().FirstOrDefaultAsync(predicate ?? (_ => true));
    public async Task<TEntity?> FindOneAsync(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig) =>
        await GetQueryableDbSet(queryConfig).FirstOrDefaultAsync(predicate ?? (_ => true));
    /// <summary>
    /// Applying the dynamic ordering before FirstOrDefault is what makes the returned row
    /// deterministic, e.g. ordering by "Created desc" picks the newest match.
    /// </summary>
    public async Task<TEntity?> FindOneAsync(SmartSpecification<TEntity> smartSpecification, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null)
    {
        var entities = smartSpecification.SmartPredicate is null
            ? GetQueryableDbSet(queryConfig)
            : GetQueryableDbSet(queryConfig).Where(smartSpecification.SmartPredicate);
        
        if (smartSpecification.SmartOrderByFields.Any())
            entities = entities.OrderBy(string.Join(", ", smartSpecification.SmartOrderByFields));
        
        return await entities.FirstOrDefaultAsync();
    }
    
    public TEntity? FindOne(Expression<Func<TEntity, bool>> predicate) =>
        GetQueryableDbSet().FirstOrDefault(predicate ?? (_ => true));
    public TEntity? FindOne(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig) =>
        GetQueryableDbSet(queryConfig).FirstOrDefault(predicate ?? (_ => true));
    public TEntity? FindOne(SmartSpecification<TEntity> smartSpecification, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null)
    {
        var entities = smartSpecification.SmartPredicate is null
            ? GetQueryableDbSet(queryConfig)
            : GetQueryableDbSet(queryConfig).Where(smartSpecification.SmartPredicate);
        
        if (smartSpecification.SmartOrderByFields.Any())
            entities = entities.OrderBy(string.Join(", ", smartSpecification.SmartOrderByFields));
        
        return entities.FirstOrDefault();
    }
    /// <summary>
    /// The referenceKey is either the raw key value, such as 5, or an object that has a property
    /// with the same name as the entity's key, such as another entity or an anonymous object like
    /// new { Id = 5 } when the key is Id.
    /// </summary>
    public async Task<TEntity?> FindByKeyAsync(object referenceKey)
    {
        return await FindOneAsync(HasKey(referenceKey));
    }
    /// <summary>
    /// Same key match, but the search runs on the query produced by queryConfig, so includes or
    /// extra filters added there also apply.
    /// </summary>
    public async Task<TEntity?> FindByKeyAsync(object referenceKey, Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig)
    {
        return await FindOneAsync(HasKey(referenceKey), queryConfig);
    }
    /// <summary>
    /// Synchronous form of the key lookup with the same requirements on the shape of referenceKey.
    /// </summary>
    public TEntity? FindByKey(object referenceKey, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null) => 
        FindOne(HasKey(referenceKey), queryConfig);

    /// <summary>
    /// Takes the key value from the key-named property of referenceKey when it has one, else
    /// referenceKey itself; EF.Property keeps the comparison translatable to SQL.
    /// </summary>
    private Expression<Func<TEntity, bool>> HasKey(object referenceKey)
    {
        var keyProperty = referenceKey.GetType().GetProperty(_primaryKeyPropertyName);
        var key = keyProperty is null ? referenceKey : keyProperty.GetValue(referenceKey, null);

        return entity => Equals(EF.Property<object>(entity, _primaryKeyPropertyName), key);
    }

    /// <summary>
    /// Maps each DTO to a new entity, runs the auto updaters, adds it to the set, saves once for
    /// the whole batch, then notifies the repository with each DTO paired to its entity.
    /// </summary>
    public async Task<IEnumerable<TEntity>> CreateEntitiesAsync<TDto>(IEnumerable<TDto> dtoModels)
        where TDto : class
    {
        var dbSet = _dbContext.Set<TEntity>();
        // The Select chain is lazy; ToArray forces every Add to happen here, before SaveChanges,
        // and stops the mapping from running again if the result were enumerated twice.
        var abstractedRepositorySavedEntities = dtoModels
            .Select(dto => (dto: dto, createdEntity: dbSet.Add(MapToANewEntity(dto))))
            .Select(p => new SavedEntity<TEntity>
            {
                Dto = p.dto,
                Entity = p.createdEntity.Entity
            })
            .ToArray();
        // One save covers every added entity; for an empty input it still runs but has nothing to
        // write. Keys generated by the store are filled in on the tracked entities by this save.
        await _dbContext.SaveChangesAsync();
        
        // Skipped for an empty batch, so the repository is never called with an empty list;
        // OnEntitiesSaved always precedes OnEntitiesCreated.
        if (abstractedRepositorySavedEntities.Length > 0) {
            _repository.OnEntitiesSaved(abstractedRepositorySavedEntities);
            _repository.OnEntitiesCreated(abstractedRepositorySavedEntities);
        }
        
        // Returns the same instances that were added and saved, in input order.
        return abstractedRepositorySavedEntities.Select(ce => ce.Entity).ToArray();
    }

    /// <summary>
    /// Synchronous copy of CreateEntitiesAsync with the same order: add all, save once, then notify
    /// only when at least one entity was created.
    /// </summary>
    public IEnumerable<TEntity> CreateEntities<TDto>(IEnumerable<TDto> dtoModels)
        where TDto : class
    {
        var dbSet = _dbContext.Set<TEntity>();
        var abstractedRepositorySavedEntities = dtoModels
            .Select(dto => (dto: dto, createdEntity: dbSet.Add(MapToANewEntity(dto))))
            .Select(p => new SavedEntity<TEntity>
            {
                Dto = p.dto,
                Entity = p.createdEntity.Entity
            })
            .ToArray();
        _dbContext.SaveChanges();
        
        if (abstractedRepositorySavedEntities.Length > 0)
        {
            _repository.OnEntitiesSaved(abstractedRepositorySavedEntities);
            _repository.OnEntitiesCreated(abstractedRepositorySavedEntities);
        }

        return abstractedRepositorySavedEntities.Select(ce => ce.Entity).ToArray();
    }

    /// <summary>
    /// Wraps the DTO in a one-element batch, so the repository receives a one-item list and First
    /// always finds the created entity.
    /// </summary>
    public async Task<TEntity> CreateEntityAsync<TDto>(TDto dtoModel)
        where TDto : class =>
        (await CreateEntitiesAsync(new[] { dtoModel })).First();

    public TEntity CreateEntity<TDto>(TDto dtoModel)
        where TDto : class =>
        CreateEntities(new[] { dtoModel }).First();

    /// <summary>
    /// Loads every match, applies the caller's change and then the auto updaters to each, saves
    /// once, notifies, and returns a fresh query with the same predicate.
    /// </summary>
    public async Task<IEnumerable<TEntity>> UpdateEntitiesAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updateAction)
    {
        // The loaded entities are tracked by _dbContext, so the changes made below are the ones
        // SaveChangesAsync writes.
        var entities = await FindManyAsync(predicate);
        var abstractedRepositorySavedEntities = new List<SavedEntity<TEntity>>();
        foreach (var entity in entities)
        {
            // The caller's change runs before the auto updaters, so an updater can react to or
            // override the values it set.
            updateAction(entity);
            
            // Dto is null in the saved record because no DTO takes part in this overload.
            var updatedEntity = ApplyAutoUpdater(entity);
            
            abstractedRepositorySavedEntities.Add(new SavedEntity<TEntity>
            {
                Dto = null,
                Entity = updatedEntity
            });
            // Marking the entry Modified flags every property, so the whole row is written rather
            // than only the changed columns.
            _dbContext
                .Entry(entity)
                .State = EntityState.Modified;
        }
        // A single save covers the whole batch; with no matches it has nothing to write and no
        // notifications follow.
        await _dbContext.SaveChangesAsync();
        // Notifications come after the save, so the repository sees stored values, including any
        // the database set during the save.
        if (abstractedRepositorySavedEntities.Count > 0) {
            _repository.OnEntitiesSaved(abstractedRepositorySavedEntities);
            _repository.OnEntitiesUpdated(abstractedRepositorySavedEntities);
        }

        // Re-runs the original predicate, so rows the update moved out of the filter are not
        // returned: with predicate x => !x.Done and an action setting Done to true, the result is
        // empty.
        return await FindManyAsync(predicate);
    }
    /// <summary>
    /// Same flow as the action overload, but each entity is replaced by the result of mapping the
    /// DTO over it, and that single DTO is recorded against every updated entity.
    /// </summary>
    public async Task<IEnumerable<TEntity>> UpdateEntitiesAsync<TDto>(Expression<Func<TEntity, bool>> predicate,
        TDto dtoModel)
        where TDto : class
    {
        var entities = await FindManyAsync(predicate);
        var abstractedRepositorySavedEntities = new List<SavedEntity<TEntity>>();
        // The lazy Select maps and auto-updates each entity as the loop reaches it; the object it
        // yields is the one recorded and marked Modified.
        foreach (var entity in entities.Select(entity => ApplyAutoUpdater(dtoModel.Map().Over(entity))))
        {
            abstractedRepositorySavedEntities.Add(new SavedEntity<TEntity>
            {
                Dto = dtoModel,
                Entity = entity
            });
            _dbContext
                .Entry(entity)
                .State = EntityState.Modified;
        }
        await _dbContext.SaveChangesAsync();
        if (abstractedRepositorySavedEntities.Count > 0) {
            _repository.OnEntitiesSaved(abstractedRepositorySavedEntities);
            _repository.OnEntitiesUpdated(abstractedRepositorySavedEntities);
        }

        return await FindManyAsync(predicate);
    }
    /// <summary>
    /// Synchronous copy: load, change, auto-update, mark Modified, save once, notify when
    /// non-empty, then re-query by predicate.
    /// </summary>
    public IEnumerable<TEntity> UpdateEntities(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updateAction)
    {
        var entities = FindMany(predicate);
        var abstractedRepositorySavedEntities = new List<SavedEntity<TEntity>>();
        foreach (var entity in entities)
        {
            updateAction(entity);
            var updatedEntity = ApplyAutoUpdater(entity);
            abstractedRepositorySavedEntities.Add(new SavedEntity<TEntity>
            {
                Dto = null,
                Entity = updatedEntity
            });
            _dbContext
                .Entry(entity)
                .State = EntityState.Modified;
        }
        _dbContext.SaveChanges();
        if (abstractedRepositorySavedEntities.Count > 0) {
            _repository.OnEntitiesSaved(abstractedRepositorySavedEntities);
            _repository.OnEntitiesUpdated(abstractedRepositorySavedEntities);
        }

        return FindMany(predicate);
    }

    /// <summary>
    /// Synchronous DTO form; the mapping and auto updates run per entity inside the loop, before
    /// the single save.
    /// </summary>
    public IEnumerable<TEntity> UpdateEntities<TDto>(Expression<Func<TEntity, bool>> predicate, TDto dtoModel) where TDto : class
    {
        var entities = FindMany(predicate);
        var abstractedRepositorySavedEntities = new List<SavedEntity<TEntity>>();
        foreach (var entity in entities
                     .Select(entity => ApplyAutoUpdater(dtoModel.Map().Over(entity))))
        {
            abstractedRepositorySavedEntities.Add(new SavedEntity<TEntity>
            {
                Dto = dtoModel,
                Entity = entity
            });
            _dbContext
                .Entry(entity)
                .State = EntityState.Modified;
        }
        _dbContext.SaveChanges();
        if (abstractedRepositorySavedEntities.Count > 0) {
            _repository.OnEntitiesSaved(abstractedRepositorySavedEntities);
            _repository.OnEntitiesUpdated(abstractedRepositorySavedEntities);
        }

        return FindMany(predicate);
    }

    /// <summary>
    /// Changes only the first match; returns null without saving or notifying when nothing matches,
    /// otherwise the entity as re-read by the same predicate.
    /// </summary>
    public async Task<TEntity?> UpdateEntityAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updateAction)
    {
        var entity = await FindOneAsync(predicate);
        // This early return is the only path that skips both SaveChangesAsync and the repository
        // callbacks.
        if (entity is null) return null;
        updateAction(entity);
        
        var updatedEntity = ApplyAutoUpdater(entity);
        // The entity is the same tracked instance after the auto updaters, so marking it Modified
        // forces a full-row write.
        _dbContext
            .Entry(updatedEntity)
            .State = EntityState.Modified;
        await _dbContext.SaveChangesAsync();
        
        var savedEntity = new SavedEntity<TEntity>
        {
            Dto = null,
            Entity = updatedEntity
        };
        // The single entity is wrapped in a one-item array for both callbacks, matching the batch
        // shape the creates and bulk updates use.
        _repository.OnEntitiesSaved(new[] { savedEntity });
        _repository.OnEntitiesUpdated(new[] { savedEntity });
            
        // Can return null or a different row if the change made the original match fail the
        // predicate.
        return await FindOneAsync(predicate);
    }
    /// <summary>
    /// DTO form of the single update: the first match has the DTO mapped over it, then auto
    /// updaters run, then the save and notifications happen.
    /// </summary>
    public async Task<TEntity?> UpdateEntityAsync<TDto>(Expression<Func<TEntity, bool>> predicate, TDto dtoModel)
        where TDto : class
    {
        var entity = await FindOneAsync(predicate);
        if (entity is null) return null;
        
        var updatedEntity = ApplyAutoUpdater(
            dtoModel.Map().Over(entity)
        );
        _dbContext
            .Entry(updatedEntity)
            .State = EntityState.Modified;
        await _dbContext.SaveChangesAsync();
        
        var savedEntity = new SavedEntity<TEntity>
        {
            Dto = dtoModel,
            Entity = updatedEntity
        };
        _repository.OnEntitiesSaved(new[] { savedEntity });
        _repository.OnEntitiesUpdated(new[] { savedEntity });
        
        return await FindOneAsync(predicate);
    }

    /// <summary>
    /// Synchronous single update by predicate, with the same null result when nothing matches.
    /// </summary>
    public TEntity? UpdateEntity(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updateAction)
    {
        var entity = FindOne(predicate);
        if (entity is null) return null;
        updateAction(entity);
        var updatedEntity = ApplyAutoUpdater(entity);
        _dbContext
            .Entry(updatedEntity)
            .State = EntityState.Modified;
        _dbContext.SaveChanges();
        var savedEntity = new SavedEntity<TEntity>
        {
            Dto = null,
            Entity = updatedEntity
        };
        _repository.OnEntitiesSaved(new[] { savedEntity });
        _repository.OnEntitiesUpdated(new[] { savedEntity });
            
        return FindOne(predicate);
    }

    /// <summary>
    /// Synchronous DTO form; the DTO is kept in the saved record passed to the repository.
    /// </summary>
    public TEntity? UpdateEntity<TDto>(Expression<Func<TEntity, bool>> predicate, TDto dtoModel) where TDto : class
    {
        var entity = FindOne(predicate);
        if (entity is null) return null;
        var updatedEntity = ApplyAutoUpdater(dtoModel.Map().Over(entity));
        _dbContext
            .Entry(updatedEntity)
            .State = EntityState.Modified;
        _dbContext.SaveChanges();
        var savedEntity = new SavedEntity<TEntity>
        {
            Dto = dtoModel,
            Entity = updatedEntity
        };
        _repository.OnEntitiesSaved(new[] { savedEntity });
        _repository.OnEntitiesUpdated(new[] { savedEntity });
            
        return FindOne(predicate);
    }

    /// <summary>
    /// Finds by key, applies the change and auto updaters, saves, notifies, then reads the entity
    /// again by the same key.
    /// </summary>
    public async Task<TEntity?> UpdateEntityByKeyAsync(object referenceKey, Action<TEntity> updateAction)
    {
        var entity = await FindByKeyAsync(referenceKey);
        if (entity is null) return null;
        updateAction(entity);
        
        var updatedEntity = ApplyAutoUpdater(entity);
        _dbContext
            .Entry(updatedEntity)
            .State = EntityState.Modified;
        await _dbContext.SaveChangesAsync();
        
        var savedEntity = new SavedEntity<TEntity>
        {
            Dto = null,
            Entity = updatedEntity
        };
        _repository.OnEntitiesSaved(new[] { savedEntity });
        _repository.OnEntitiesUpdated(new[] { savedEntity });
        
        // Re-reading by key rather than predicate means the result is found even if the change
        // altered other fields, as long as the key value was left unchanged.
        return await FindByKeyAsync(referenceKey);
    }

    /// <summary>
    /// DTO form of the key update; referenceKey follows the same shape rules as FindByKeyAsync.
    /// </summary>
    public async Task<TEntity?> UpdateEntityByKeyAsync<TDto>(object referenceKey, TDto dtoModel)
        where TDto : class
    {
        var entity = await FindByKeyAsync(referenceKey);
        if (entity is null) return null;
        var updatedEntity = ApplyAutoUpdater(dtoModel.Map().Over(entity));
        _dbContext
            .Entry(updatedEntity)
            .State = EntityState.Modified;
        await _dbContext.SaveChangesAsync();
        
        var savedEntity = new SavedEntity<TEntity>
        {
            Dto = dtoModel,
            Entity = updatedEntity
        };
        _repository.OnEntitiesSaved(new[] { savedEntity });
        _repository.OnEntitiesUpdated(new[] { savedEntity });
        
        return await FindByKeyAsync(referenceKey);
    }

    /// <summary>
    /// Synchronous key update with an action; null when no entity has the key.
    /// </summary>
    public TEntity? UpdateEntityByKey(object referenceKey, Action<TEntity> updateAction)
    {
        var entity = FindByKey(referenceKey);
        if (entity is null) return null;
        updateAction(entity);
        var updatedEntity = ApplyAutoUpdater(entity);
        _dbContext
            .Entry(updatedEntity)
            .State = EntityState.Modified;
        _dbContext.SaveChanges();
        
        var savedEntity = new SavedEntity<TEntity>
        {
            Dto = null,
            Entity = updatedEntity
        };
        _repository.OnEntitiesSaved(new[] { savedEntity });
        _repository.OnEntitiesUpdated(new[] { savedEntity });
            
        return FindByKey(referenceKey);
    }

    /// <summary>
    /// Synchronous key update with a DTO; the save and both callbacks run only when the key lookup
    /// finds an entity.
    /// </summary>
    public TEntity? UpdateEntityByKey<TDto>(object referenceKey, TDto dtoModel) where TDto : class
    {
        var entity = FindByKey(referenceKey);
        if (entity is null) return null;
        var updatedEntity = ApplyAutoUpdater(dtoModel.Map().Over(entity));
        _dbContext
            .Entry(updatedEntity)
            .State = EntityState.Modified;
        _dbContext.SaveChanges();

        var savedEntity = new SavedEntity<TEntity>
        {
            Dto = dtoModel,
            Entity = updatedEntity
        };
        _repository.OnEntitiesSaved(new[] { savedEntity });
        _repository.OnEntitiesUpdated(new[] { savedEntity });
            
        return FindByKey(referenceKey);
    }

    /// <summary>
    /// Deletes all matches in one save and returns how many were found; the repository is told
    /// before anything is removed.
    /// </summary>
    public async Task<int> DeleteEntitiesAsync(Expression<Func<TEntity, bool>> predicate)
    {
        var entities = await FindManyAsync(predicate);
        // FindManyAsync returns an array, so the cast normally succeeds and no copy is made;
        // ToArray is only a fallback.
        var entitiesArray = entities as TEntity[] ?? entities.ToArray();
        var entitiesDeleteCount = entitiesArray.Length;
        // With no matches nothing is called: no repository callback and no save.
        if(entitiesDeleteCount == 0) return entitiesDeleteCount;

        // Called before removal and saving, so the repository can still read the entities and
        // their related data while they exist in the store.
        _repository.OnEntitiesDeleting(entitiesArray);
        var dbSet = _dbContext.Set<TEntity>();
        dbSet.RemoveRange(entitiesArray);
        await _dbContext.SaveChangesAsync();

        // The count is the number of entities matched, not the row count reported by
        // SaveChangesAsync.
        return entitiesDeleteCount;
    }
    /// <summary>
    /// Synchronous bulk delete with the same zero-match shortcut and the same notify-then-remove
    /// order.
    /// </summary>
    public int DeleteEntities(Expression<Func<TEntity, bool>> predicate)
    {
        var entities = FindMany(predicate);
        var entitiesArray = entities as TEntity[] ?? entities.ToArray();
        var entitiesDeleteCount = entitiesArray.Length;
        if(entitiesDeleteCount == 0) return entitiesDeleteCount;

        _repository.OnEntitiesDeleting(entitiesArray);
        var dbSet = _dbContext.Set<TEntity>();
        dbSet.RemoveRange(entitiesArray);
        _dbContext.SaveChanges();

        return entitiesDeleteCount;
    }

    /// <summary>
    /// Removes only the first match; returns false without saving or notifying when there is none.
    /// </summary>
    public async Task<bool> DeleteEntityAsync(Expression<Func<TEntity, bool>> predicate)
    {
        var entity = await FindOneAsync(predicate);
        if (entity is null) return false;
        
        // The deleting callback receives a one-item array before Remove and the save.
        _repository.OnEntitiesDeleting(new[] { entity });
        var dbSet = _dbContext.Set<TEntity>();
        dbSet.Remove(entity);
        await _dbContext.SaveChangesAsync();

        return true;
    }
    /// <summary>
    /// Synchronous single delete by predicate; true means an entity was found and the save ran.
    /// </summary>
    public bool DeleteEntity(Expression<Func<TEntity, bool>> predicate)
    {
        var entity = FindOne(predicate);
        if (entity is null) return false;

        _repository.OnEntitiesDeleting(new[] { entity });
        var dbSet = _dbContext.Set<TEntity>();
        dbSet.Remove(entity);
        _dbContext.SaveChanges();

        return true;
    }

    /// <summary>
    /// Deletes the entity whose key matches referenceKey, a raw key or an object carrying the
    /// key-named property; false when nothing matches.
    /// </summary>
    public async Task<bool> DeleteEntityByKeyAsync(object referenceKey)
    {
        var entity = await FindByKeyAsync(referenceKey);
        if (entity is null) return false;
        
        _repository.OnEntitiesDeleting(new[] { entity });
        var dbSet = _dbContext.Set<TEntity>();
        dbSet.Remove(entity);
        await _dbContext.SaveChangesAsync();

        return true;
    }
    /// <summary>
    /// Synchronous delete by key, notifying the repository before removal exactly as the
    /// asynchronous form does.
    /// </summary>
    public bool DeleteEntityByKey(object referenceKey)
    {
        var entity = FindByKey(referenceKey);
        if (entity is null) return false;
        
        _repository.OnEntitiesDeleting(new[] { entity });
        var dbSet = _dbContext.Set<TEntity>();
        dbSet.Remove(entity);
        _dbContext.SaveChanges();
        
        return true;
    }

    /// <summary>
    /// Runs each registered updater in registration order, mutating the entity in place and
    /// returning the same instance so calls can be chained.
    /// </summary>
    private TEntity ApplyAutoUpdater(TEntity entity)
    {
        foreach (var autoUpdater in _autoUpdaters)
        {
            // A missing condition counts as true, so an updater added with only an action always
            // runs its Then; e.g. with When = e => e.Count > 10, an entity with Count 12 runs
            // Then, one with Count 3 runs Otherwise.
            var shouldUpdate = autoUpdater.When is null || autoUpdater.When(entity);
            // Then and Otherwise are each optional; when the chosen branch is null the updater
            // does nothing for that entity.
            switch (shouldUpdate)
            {
                case true:
                    autoUpdater.Then?.Invoke(entity);
                    break;
                case false:
                    autoUpdater.Otherwise?.Invoke(entity);
                    break;
            }
        }

        // Returns the input instance unchanged in identity, which is why callers may mark either
        // the input or the result as Modified.
        return entity;
    }
    
    /// <summary>
    /// Always starts from the context's set for TEntity; when a configuration function is supplied,
    /// its returned set replaces the default.
    /// </summary>
    private DbSet<TEntity> GetDbSet(Func<DbSet<TEntity>, DbSet<TEntity>>? dbSetConfig = null)
    {
        var dbSet = _dbContext.Set<TEntity>();

        if (dbSetConfig is not null)
            dbSet = dbSetConfig(dbSet);

        return dbSet;
    }

    /// <summary>
    /// queryConfig receives the raw set and returns the query every read builds on, e.g. adding
    /// Include or a base filter; filters and ordering are applied on top of its result.
    /// </summary>
    private IQueryable<TEntity> GetQueryableDbSet(Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null)
    {
        var dbSet = GetDbSet();

        return queryConfig is not null
            ? queryConfig(dbSet)
            : dbSet.AsQueryable();
    }

    /// <summary>
    /// When the source already has the entity type it is used as is, so the caller's own object
    /// becomes tracked, auto-updated and returned; other sources are mapped into a new entity
    /// first.
    /// </summary>
    private TEntity MapToANewEntity<TSource>(TSource source)
        where TSource : class =>
        ApplyAutoUpdater(typeof(TSource) != typeof(TEntity)
            ? source.Map().ToNew<TEntity>()
            // Source model already have the TEntity type, so no need to map
            : (source as TEntity)!
        );

    /// <summary>
    /// Registers an unconditional updater that runs on every later create and update; returns this
    /// so registrations can be chained.
    /// </summary>
    public IDefaultOps<TEntity> AddAutoUpdate(Action<TEntity> update)
    {
        _autoUpdaters.Add(new EntityAutoUpdater<TEntity>
        {
            Then = update
        });
        return this;
    }
    /// <summary>
    /// Registers a conditional updater: then runs when the condition holds, otherwise (when given)
    /// runs when it fails.
    /// </summary>
    public IDefaultOps<TEntity> AddAutoUpdate(Func<TEntity, bool> when, Action<TEntity> then, Action<TEntity>? otherwise = null)
    {
        _autoUpdaters.Add(new EntityAutoUpdater<TEntity>
        {
            When = when,
            Then = then,
            Otherwise = otherwise
        });
        return this;
    }
    /// <summary>
    /// Adds a ready-made updater as is; its When, Then and Otherwise follow the same rules as in
    /// ApplyAutoUpdater.
    /// </summary>
    public IDefaultOps<TEntity> AddAutoUpdate(EntityAutoUpdater<TEntity> autoUpdater)
    {
        _autoUpdaters.Add(autoUpdater);
        return this;
    }
}
