using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Aldavo.Environment.Abstractions.Helpers;
using Aldavo.Environment.Abstractions.Models;
using Aldavo.Environment.Helpers.Reflector;

namespace Aldavo.Environment.Abstractions.DefaultOps
{
    /// <summary>
    /// Class <c>DefaultOps</c> models the actions relative to a single Entity <see cref="TEntity"/>.
    /// </summary>
    /// <typeparam name="TEntity">The type of the <see cref="Microsoft.EntityFrameworkCore.DbSet{TEntity}"/> Entity</typeparam>
    /// <typeparam name="TDbContext">The type of <see cref="Microsoft.EntityFrameworkCore.DbContext"/></typeparam>
    public partial class DefaultOps<TEntity, TDbContext> : IDefaultOps<TEntity> where TEntity : class
                                                                        where TDbContext : DbContext
    {
        /// <summary>
        /// Every read and write below goes through this one context, so entities returned by a find
        /// are tracked and later edits to them are saved by the next SaveChanges call on it.
        /// </summary>
        private readonly TDbContext _dbContext;
        private readonly IAbstractedRepository<TEntity> _repository;
        private readonly string _primaryKeyPropertyName;
        /// <summary>
        /// Updaters run in the order they were added; a later updater sees the changes made by
        /// earlier ones on the same entity.
        /// </summary>
        private readonly List<EntityAutoUpdater<TEntity>> _autoUpdaters = new();

        public DefaultOps(TDbContext dbContext, IAbstractedRepository<TEntity> repository)
        {
            _repository = repository;
            _dbContext = dbContext;
            // Resolved once per instance; an empty or null name makes HasKeyAttribute false, and
            // GetEntityKey then throws instead of reflecting.
            _primaryKeyPropertyName = EntityKeyPropertyCache.GetPrimaryKeyPropertyName<TEntity, TDbContext>(dbContext);
        }

        /// <summary>
        /// Retrieve if the <see cref="TEntity"/> has a <see cref="KeyAttribute"/>
        /// </summary>
        private bool HasKeyAttribute => !string.IsNullOrEmpty(_primaryKeyPropertyName);

        public object GetEntityKey(TEntity entity)
        {
            if (!HasKeyAttribute)
                throw new InvalidOperationException(typeof(TEntity).FullName + " doesn't have a unique primary Key");

            // Reads the property on the runtime type, so a derived entity type is handled; a
            // property missing from that type yields null rather than an exception.
            return entity.GetType().GetProperty(_primaryKeyPropertyName)?.GetValue(entity, null);
        }

        public IDefaultOps<TEntity> AddAutoUpdate(Action<TEntity> update)
        {
            // An updater built from only an action has no When, so ApplyAutoUpdater always runs
            // its Then.
            _autoUpdaters.Add(new EntityAutoUpdater<TEntity>
            {
                Then = update
            });

            return this;
        }

        public IDefaultOps<TEntity> AddAutoUpdate(Func<TEntity, bool> when, Action<TEntity> then, Action<TEntity> otherwise = null)
        {
            _autoUpdaters.Add(new EntityAutoUpdater<TEntity>
            {
                When = when,
                Then = then,
                Otherwise = otherwise
            });

            return this;
        }

        public IDefaultOps<TEntity> AddAutoUpdate(EntityAutoUpdater<TEntity> autoUpdater)
        {
            _autoUpdaters.Add(autoUpdater);

            return this;
        }

        //FindMany: -------------------------------------------------------------------------------------------------+
        public async Task<IEnumerable<TEntity>> GetAllEntitiesAsync(
            Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig = null)
            => await FindManyAsync((Expression<Func<TEntity, bool>>) null, queryConfig);

        public IEnumerable<TEntity> GetAllEntities(
            Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig = null)
            => FindMany((Expression<Func<TEntity, bool>>) null, queryConfig);

        public async Task<IEnumerable<TEntity>> FindManyAsync(Expression<Func<TEntity, bool>> predicate = null,
            Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig = null)
            => predicate == null
                ? await GetQueryableDbSet(queryConfig).ToArrayAsync()
                : await GetQueryableDbSet(queryConfig).Where(predicate).ToArrayAsync();

        public async Task<IEnumerable<TEntity>> FindManyAsync(SmartSpecification<TEntity> smartSpecification,
            Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig = null)
        {
            // A null SmartPredicate returns every row that queryConfig leaves in, so an empty
            // specification means no filter.
            IQueryable<TEntity> entities = smartSpecification.SmartPredicate == null
                ? GetQueryableDbSet(queryConfig)
                : GetQueryableDbSet(queryConfig).Where(smartSpecification.SmartPredicate);
            
            if (smartSpecification.SmartOrderByFields.Any())
            {
                // The field strings are joined into one dynamic ordering clause, e.g. fields
                // "Name" and "Age desc" become "Name, Age desc"; each entry must be a valid
                // System.Linq.Dynamic.Core ordering expression for TEntity.
                entities = entities.OrderBy(string.Join(", ", smartSpecification.SmartOrderByFields));    
            }
     
            return await entities.ToArrayAsync();
        }

        public IEnumerable<TEntity> FindMany(Expression<Func<TEntity, bool>> predicate = null,
            Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig = null)
            => predicate == null
                ? GetQueryableDbSet(queryConfig).ToArray()
                : GetQueryableDbSet(queryConfig).Where(predicate).ToArray();

        public IEnumerable<TEntity> FindMany(SmartSpecification<TEntity> smartSpecification, Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig = null)
        {
            IQueryable<TEntity> entities = smartSpecification.SmartPredicate == null
                ? GetQueryableDbSet(queryConfig)
                : GetQueryableDbSet(queryConfig).Where(smartSpecification.SmartPredicate);
            
            if (smartSpecification.SmartOrderByFields.Any())
            {
                entities = entities.OrderBy(string.Join(", ", smartSpecification.SmartOrderByFields));    
            }

            return entities.ToArray();
        }

        //FindOne: --------------------------------------------------------------------------------------------------+
        public async Task<TEntity> FindOneAsync(Expression<Func<TEntity, bool>> predicate = null,
            Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig = null)
            => predicate == null
                ? await GetQueryableDbSet(queryConfig).FirstOrDefaultAsync()
                : await GetQueryableDbSet(queryConfig).FirstOrDefaultAsync(predicate);

        public async Task<TEntity> FindOneAsync(SmartSpecification<TEntity> smartSpecification, Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig = null)
        {
            IQueryable<TEntity> entities = smartSpecification.SmartPredicate == null
                ? GetQueryableDbSet(queryConfig)
                : GetQueryableDbSet(queryConfig).Where(smartSpecification.SmartPredicate);
            
            if (smartSpecification.SmartOrderByFields.Any())
            {
                entities = entities.OrderBy(string.Join(", ", smartSpecification.SmartOrderByFields));    
            }
       
            // Without order fields the first row is whatever the database returns first, so the
            // result is not deterministic when several rows match.
            return await entities.FirstOrDefaultAsync();
        }

        public TEntity FindOne(Expression<Func<TEntity, bool>> predicate = null,
            Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig = null)
            => predicate == null
                ? GetQueryableDbSet(queryConfig).FirstOrDefault()
                : GetQueryableDbSet(queryConfig).FirstOrDefault(predicate);

        public TEntity FindOne(SmartSpecification<TEntity> smartSpecification, Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig = null)
        {
            IQueryable<TEntity> entities = smartSpecification.SmartPredicate == null
                ? GetQueryableDbSet(queryConfig)
                : GetQueryableDbSet(queryConfig).Where(smartSpecification.SmartPredicate);
            
            if (smartSpecification.SmartOrderByFields.Any())
            {
                entities = entities.OrderBy(string.Join(", ", smartSpecification.SmartOrderByFields));    
            }
            
            return entities.FirstOrDefault();
        }

        //CreateEntity: ---------------------------------------------------------------------------------------------+
        public async Task<IEnumerable<TEntity>> CreateEntitiesAsync<TDto>(IEnumerable<TDto> dtoModels) where TDto : class
        {
            DbSet<TEntity> dbSet = _dbContext.Set<TEntity>();
            
            // The Select calls are lazy; entities are only mapped, auto-updated and added to the
            // set when ToArray runs, so that must happen before SaveChanges.
            SavedEntity<TEntity>[] addedEntities = dtoModels
                .Select(dto => new { dto, createdEntity = dbSet.Add(MapToANewEntity(dto)) })
                .Select(p => new SavedEntity<TEntity>
                {
                    Dto = p.dto,
                    Entity = p.createdEntity.Entity
                }).ToArray();

            // Database-generated values such as identity keys are filled into the added entities
            // by this save, so the repository callbacks below see them.
            await _dbContext.SaveChangesAsync();

            // An empty input still calls SaveChanges, which also saves any other pending changes
            // in the shared context, but the repository is not notified.
            if (addedEntities.Length != 0)
            {
                // OnEntitiesSaved always runs before OnEntitiesCreated, and both run only after a
                // successful save; if the save throws, neither is called.
                _repository.OnEntitiesSaved(addedEntities);
                _repository.OnEntitiesCreated(addedEntities);    
            }
            
            return addedEntities.Select(ce => ce.Entity).ToArray();
        }

        public IEnumerable<TEntity> CreateEntities<TDto>(IEnumerable<TDto> dtoModels) where TDto : class
        {
            DbSet<TEntity> dbSet = _dbContext.Set<TEntity>();
            
            SavedEntity<TEntity>[] addedEntities = dtoModels
                .Select(dto => new { dto, createdEntity = dbSet.Add(MapToANewEntity(dto)) })
                .Select(p => new SavedEntity<TEntity>
                {
                    Dto = p.dto,
                    Entity = p.createdEntity.Entity
                }).ToArray();
            
            _dbContext.SaveChanges();

            if (addedEntities.Length != 0)
            {
                _repository.OnEntitiesSaved(addedEntities);
                _repository.OnEntitiesCreated(addedEntities);    
            }
            
            return addedEntities.Select(ce => ce.Entity).ToArray();
        }

        public async Task<TEntity> CreateEntityAsync<TDto>(TDto dtoModel) where TDto : class
            => (await CreateEntitiesAsync(new[] {dtoModel})).First();

        public TEntity CreateEntity<TDto>(TDto dtoModel) where TDto : class
            => CreateEntities(new[] {dtoModel}).First();

        //UpdateEntity: ---------------------------------------------------------------------------------------------+
        public async Task<IEnumerable<TEntity>> UpdateEntitiesAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updateAction)
        {
            IEnumerable<TEntity> entities = await FindManyAsync(predicate);

            var abstractedRepositorySavedEntities = new List<SavedEntity<TEntity>>();

            foreach (TEntity entity in entities)
            {
                // The caller's action runs before the auto updaters, so an auto updater can
                // override a value the action just set.
                updateAction(entity);

                TEntity modifiedEntity = ApplyAutoUpdater(entity);

                abstractedRepositorySavedEntities.Add(new SavedEntity<TEntity>
                {
                    Dto = null,
                    Entity = modifiedEntity
                });
                
                // Forcing Modified marks every property as changed, so the update writes all
                // columns, not only those the action touched.
                _dbContext.Entry(entity).State = EntityState.Modified;
            }

            await _dbContext.SaveChangesAsync();

            if (abstractedRepositorySavedEntities.Count > 0)
            {
                _repository.OnEntitiesSaved(abstractedRepositorySavedEntities);
                _repository.OnEntitiesUpdated(abstractedRepositorySavedEntities);
            }
            
            // The predicate is run again after saving; entities whose update made them no longer
            // match are left out of the returned set, and newly matching ones are included.
            return await FindManyAsync(predicate);
        }

        public IEnumerable<TEntity> UpdateEntities(Expression<Func<TEntity, bool>> predicate,
            Action<TEntity> updateAction)
        {
            IEnumerable<TEntity> entities = FindMany(predicate);
            
            var abstractedRepositorySavedEntities = new List<SavedEntity<TEntity>>();

            foreach (TEntity entity in entities)
            {
                updateAction(entity);

                TEntity modifiedEntity = ApplyAutoUpdater(entity);
                
                abstractedRepositorySavedEntities.Add(new SavedEntity<TEntity>
                {
                    Dto = null,
                    Entity = modifiedEntity
                });
                
                _dbContext.Entry(entity).State = EntityState.Modified;
            }

            _dbContext.SaveChanges();
            
            if (abstractedRepositorySavedEntities.Count > 0)
            {
                _repository.OnEntitiesSaved(abstractedRepositorySavedEntities);
                _repository.OnEntitiesUpdated(abstractedRepositorySavedEntities);
            }

            return FindMany(predicate);
        }

        public async Task<IEnumerable<TEntity>> UpdateEntitiesAsync<TDto>(Expression<Func<TEntity, bool>> predicate, TDto dtoModel) where TDto: class
        {
            IEnumerable<TEntity> entity = await FindManyAsync(predicate);
            
            var abstractedRepositorySavedEntities = new List<SavedEntity<TEntity>>();

            // Map(...).Over copies the DTO onto each tracked entity before the auto updaters run;
            // the same DTO instance is recorded for every entity.
            foreach (TEntity ae in entity.Select(entity => ApplyAutoUpdater( Reflector .Map(dtoModel).Over(entity)) ))
            {
                abstractedRepositorySavedEntities.Add(new SavedEntity<TEntity>
                {
                    Dto = dtoModel,
                    Entity = ae
                });
                
                // The Select is consumed lazily in this loop, so each entity is mapped and
                // auto-updated just before it is marked Modified.
                _dbContext.Entry(ae).State = EntityState.Modified;
            }

            await _dbContext.SaveChangesAsync();
            
            if (abstractedRepositorySavedEntities.Count > 0)
            {
                _repository.OnEntitiesSaved(abstractedRepositorySavedEntities);
                _repository.OnEntitiesUpdated(abstractedRepositorySavedEntities);
            }

            return await FindManyAsync(predicate);
        }
        
        public IEnumerable<TEntity> UpdateEntities<TDto>(Expression<Func<TEntity, bool>> predicate, TDto dtoModel) where TDto : class
        {
            IEnumerable<TEntity> entity = FindMany(predicate);
            
            var abstractedRepositorySavedEntities = new List<SavedEntity<TEntity>>();

            foreach (TEntity ae in entity.Select(entity => ApplyAutoUpdater( Reflector .Map(dtoModel).Over(entity)) ))
            {
                abstractedRepositorySavedEntities.Add(new SavedEntity<TEntity>
                {
                    Dto = dtoModel,
                    Entity = ae
                });
                
                _dbContext.Entry(ae).State = EntityState.Modified;
            }

            _dbContext.SaveChanges();
            
            if (abstractedRepositorySavedEntities.Count > 0)
            {
                _repository.OnEntitiesSaved(abstractedRepositorySavedEntities);
                _repository.OnEntitiesUpdated(abstractedRepositorySavedEntities);
            }

            return FindMany(predicate);
        }

        public async Task<TEntity> UpdateEntityAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updateAction)
        {
            TEntity entity = await FindOneAsync(predicate);

            // No match returns null without saving or notifying the repository.
            if (entity is null)
                return null;

            updateAction(entity);

            TEntity modifiedEntity = ApplyAutoUpdater(entity);

            _dbContext.Entry(modifiedEntity).State = EntityState.Modified;

            await _dbContext.SaveChangesAsync();
            
            var abstractedSingleEntity = new SavedEntity<TEntity>
            {
                Dto = null,
                Entity = modifiedEntity
            };


            // Unlike the multi-entity updates, single-entity updates always notify because the
            // null case returned earlier.
            _repository.OnEntitiesSaved(new[] {abstractedSingleEntity});
            _repository.OnEntitiesUpdated(new[] {abstractedSingleEntity});        

            // The entity is found again with the same predicate, so if the update changed the
            // matched fields the result can be null or a different row.
            return await FindOneAsync(predicate);
        }
        
        public TEntity UpdateEntity(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updateAction)
        {
            TEntity entity = FindOne(predicate);

            if (entity is null)
                return null;

            updateAction(entity);

            TEntity modifiedEntity = ApplyAutoUpdater(entity);

            _dbContext.Entry(modifiedEntity).State = EntityState.Modified;

            _dbContext.SaveChanges();
            
            var abstractedSingleEntity = new SavedEntity<TEntity>
            {
                Dto = null,
                Entity = modifiedEntity
            };
            
            _repository.OnEntitiesSaved(new[] {abstractedSingleEntity});
            _repository.OnEntitiesUpdated(new[] {abstractedSingleEntity});  

            return FindOne(predicate);
        }
        
        public async Task<TEntity> UpdateEntityAsync<TDto>(Expression<Func<TEntity, bool>> predicate, TDto dtoModel) where TDto : class
        {
            TEntity entity = await FindOneAsync(predicate);

            if (entity is null)
                return null;

            // Mapping happens before the auto updaters, so configured automatic fields win over
            // values coming from the DTO.
            TEntity modifiedEntity = ApplyAutoUpdater( Reflector .Map(dtoModel).Over(entity) );

            _dbContext.Entry(modifiedEntity).State = EntityState.Modified;

            await _dbContext.SaveChangesAsync();
            
            var abstractedSingleEntity = new SavedEntity<TEntity>
            {
                Dto = dtoModel,
                Entity = modifiedEntity
            };
     
            _repository.OnEntitiesSaved(new[] {abstractedSingleEntity});
            _repository.OnEntitiesUpdated(new[] {abstractedSingleEntity});   

            return await FindOneAsync(predicate);
        }
        
        public TEntity UpdateEntity<TDto>(Expression<Func<TEntity, bool>> predicate, TDto dtoModel) where TDto : class
        {
            TEntity entity = FindOne(predicate);

            if (entity is null)
                return null;

            TEntity modifiedEntity = ApplyAutoUpdater( Reflector .Map(dtoModel).Over(entity) );

            _dbContext.Entry(modifiedEntity).State = EntityState.Modified;

            _dbContext.SaveChanges();
            
            var abstractedSingleEntity = new SavedEntity<TEntity>
            {
                Dto = dtoModel,
                Entity = modifiedEntity
            };
            
            _repository.OnEntitiesSaved(new[] {abstractedSingleEntity});
            _repository.OnEntitiesUpdated(new[] {abstractedSingleEntity}); 

            return FindOne(predicate);
        }

        //UpdateEntityByKey: ----------------------------------------------------------------------------------------+
        public async Task<TEntity> UpdateEntityByKeyAsync(object referenceKey, Action<TEntity> updateAction)
        {
            TEntity entity = await FindByKeyAsync(referenceKey);

            if (entity is null)
                return null;
            
            updateAction(entity);

            TEntity modifiedEntity = ApplyAutoUpdater(entity);

            _dbContext.Entry(modifiedEntity).State = EntityState.Modified;
            
            await _dbContext.SaveChangesAsync();

            var abstractedSingleEntity = new SavedEntity<TEntity>
            {
                Dto = null,
                Entity = modifiedEntity
            };
            
            _repository.OnEntitiesSaved(new[] {abstractedSingleEntity});
            _repository.OnEntitiesUpdated(new[] {abstractedSingleEntity});   

            // Looked up again by the same key, which the update does not change unless the action
            // or DTO overwrote the key property.
            return await FindByKeyAsync(referenceKey);
        }

        public TEntity UpdateEntityByKey(object referenceKey, Action<TEntity> updateAction)
        {
            TEntity entity = FindByKey(referenceKey);

            if (entity is null)
                return null;
            
            updateAction(entity);
            
            TEntity modifiedEntity = ApplyAutoUpdater(entity);

            _dbContext.Entry(modifiedEntity).State = EntityState.Modified;
            
            _dbContext.SaveChanges();

            var abstractedSingleEntity = new SavedEntity<TEntity>
            {
                Dto = null,
                Entity = modifiedEntity
            };

            _repository.OnEntitiesSaved(new[] {abstractedSingleEntity});
            _repository.OnEntitiesUpdated(new[] {abstractedSingleEntity});  
            
            return FindByKey(referenceKey);
        }
        
        public async Task<TEntity> UpdateEntityByKeyAsync<TDto>(object referenceKey, TDto dtoModel) where TDto: class
        {
            TEntity entity = await FindByKeyAsync(referenceKey);

            if (entity is null)
                return null;
            
            TEntity modifiedEntity = ApplyAutoUpdater( Reflector .Map(dtoModel).Over(entity) );

            _dbContext.Entry(modifiedEntity).State = EntityState.Modified;
            
            await _dbContext.SaveChangesAsync();
            
            var abstractedSingleEntity = new SavedEntity<TEntity>
            {
                Dto = dtoModel,
                Entity = modifiedEntity
            };

            _repository.OnEntitiesSaved(new[] {abstractedSingleEntity});
            _repository.OnEntitiesUpdated(new[] {abstractedSingleEntity});    
            
            // Return the updated entity by retrieving it from the database
            return await FindByKeyAsync(referenceKey);
        }

        public TEntity UpdateEntityByKey<TDto>(object referenceKey, TDto dtoModel) where TDto : class
        {
            TEntity entity = FindByKey( referenceKey );

            if (entity is null)
                return null;
            
            TEntity modifiedEntity = ApplyAutoUpdater( Reflector .Map(dtoModel).Over(entity) );

            _dbContext.Entry(modifiedEntity).State = EntityState.Modified;
            
            _dbContext.SaveChanges();
            
            var abstractedSingleEntity = new SavedEntity<TEntity>
            {
                Dto = dtoModel,
                Entity = modifiedEntity
            };
            
            _repository.OnEntitiesSaved(new[] {abstractedSingleEntity});
            _repository.OnEntitiesUpdated(new[] {abstractedSingleEntity});  
            
            // Return the updated entity by retrieving it from the database
            return FindByKey(referenceKey);
        }

        //DeleteEntity: ---------------------------------------------------------------------------------------------+
        public async Task<int> DeleteEntitiesAsync(Expression<Func<TEntity, bool>> predicate)
        {
            IEnumerable<TEntity> entities = await FindManyAsync(predicate);
            // Materialised once so the count, the repository callback and RemoveRange all see the
            // same entities.
            var enumerable = entities as TEntity[] ?? entities.ToArray();
            int entitiesDeleteCount = enumerable.Length;
            
            // Returning early with zero matches skips both the callback and SaveChanges.
            if (entitiesDeleteCount == 0)
                return entitiesDeleteCount;

            // The repository is told before removal and before the save, so it can still read the
            // entities; if the save then fails, the callback has already run.
            _repository.OnEntitiesDeleting(enumerable);

            DbSet<TEntity> dbSet = _dbContext.Set<TEntity>();
                    
            dbSet.RemoveRange(enumerable);
                    
            await _dbContext.SaveChangesAsync();

            return entitiesDeleteCount;
        }

        public int DeleteEntities(Expression<Func<TEntity, bool>> predicate)
        {
            IEnumerable<TEntity> entities = FindMany(predicate);
            var enumerable = entities as TEntity[] ?? entities.ToArray();
            int entitiesDeleteCount = enumerable.Length;
            
            if (entitiesDeleteCount == 0)
                return entitiesDeleteCount;

            _repository.OnEntitiesDeleting(enumerable);

            DbSet<TEntity> dbSet = _dbContext.Set<TEntity>();
                    
            dbSet.RemoveRange(enumerable);
                    
            _dbContext.SaveChanges();

            return entitiesDeleteCount;
        }

        public async Task<bool> DeleteEntityAsync(Expression<Func<TEntity, bool>> predicate)
        {
            TEntity entity = await FindOneAsync(predicate);

            if (entity is null)
                return false;

            // Deletion notification comes before SaveChanges, the reverse of create and update,
            // where callbacks follow the save.
            _repository.OnEntitiesDeleting(new[] {entity});
            
            DbSet<TEntity> dbSet = _dbContext.Set<TEntity>();
            
            // remove against entity
            dbSet.Remove(entity);

            await _dbContext.SaveChangesAsync();

            return true;
        }
        
        public bool DeleteEntity(Expression<Func<TEntity, bool>> predicate)
        {
            TEntity entity = FindOne(predicate);

            if (entity is null)
                return false;

            _repository.OnEntitiesDeleting(new[] {entity});
            
            DbSet<TEntity> dbSet = _dbContext.Set<TEntity>();
            
            // remove against entity
            dbSet.Remove(entity);

            _dbContext.SaveChanges();

            return true;
        }

        public async Task<bool> DeleteEntityByKeyAsync(object referenceKey)
        {
            TEntity entity = await FindByKeyAsync( referenceKey );

            if (entity is null)
                return false;
            
            _repository.OnEntitiesDeleting(new[] {entity});
            
            DbSet<TEntity> dbSet = _dbContext.Set<TEntity>();
            
            // remove against entity
            dbSet.Remove(entity);
                
            await _dbContext.SaveChangesAsync();

            return true;
        }
        
        public bool DeleteEntityByKey( object referenceKey)
        {
            TEntity entity = FindByKey(referenceKey);

            if (entity is null)
                return false;
            
            _repository.OnEntitiesDeleting(new[] {entity});
            
            DbSet<TEntity> dbSet = _dbContext.Set<TEntity>();
            
            // remove against entity
            dbSet.Remove(entity);
                
            _dbContext.SaveChanges();

            return true;
        }

        /// <summary>
        /// Apply the auto updater logic loop to the given entity instance
        /// </summary>
        /// <param name="entity">The entity to modify</param>
        private TEntity ApplyAutoUpdater(TEntity entity)
        {
            foreach (EntityAutoUpdater<TEntity> autoUpdater in _autoUpdaters)
            {
                // A null When counts as true, so Then runs; Otherwise runs only when a When exists
                // and returns false.
                bool canUpdate = autoUpdater.When == null || autoUpdater.When(entity);

                if (!canUpdate)
                {
                    autoUpdater.Otherwise?.Invoke(entity);
                    continue;
                }

                autoUpdater.Then?.Invoke(entity);
            }

            // The same instance is returned after in-place changes; callers use it only for
            // convenience.
            return entity;
        }

        private DbSet<TEntity> GetDbSet(Func<DbSet<TEntity>, DbSet<TEntity>> dbSetConfig = null)
        {
            DbSet<TEntity> dbSet = _dbContext.Set<TEntity>();

            if (dbSetConfig != null)
            {
                // The configured set replaces the default one; GetQueryableDbSet never passes a
                // config here, so it always gets the plain set.
                dbSet = dbSetConfig(dbSet);
            }
         
            return dbSet;
        }

        private IQueryable<TEntity> GetQueryableDbSet(Func<DbSet<TEntity>, IQueryable<TEntity>> queryConfig = null)
        {
            var dbSet = GetDbSet();

            // queryConfig receives the raw set and may add includes, tracking options or filters;
            // its result is the base of every find.
            return queryConfig != null
                ? queryConfig(dbSet)
                : dbSet.AsQueryable();
        }
        
        /// <summary>
        /// Map a source object of type <see cref="TSource"/> to a new <see cref="TEntity"/> model.
        /// </summary>
        /// <returns>
        /// Return the new mapped entity
        /// </returns>
        private TEntity MapToANewEntity<TSource>(TSource source) where TSource: class
        {
            // When the source is already a TEntity it is used as is, not copied, so the caller's
            // own object becomes the tracked entity and receives the auto updates.
            TEntity modifiedEntity = typeof(TSource) == typeof(TEntity)
                ? (TEntity) (object) source
                : Reflector .Map( source ).ToNew<TEntity>();

            // Auto updaters run on new entities too, before they are added to the set, so create
            // and update share the same automatic field rules.
            return ApplyAutoUpdater( modifiedEntity );
        }
    }
}
