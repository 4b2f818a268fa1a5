using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Aldavo.Environment.Abstractions.Models;

namespace Aldavo.Environment.Abstractions.DefaultOps;

/// <summary>
///     Define classic operations on entities for a <see cref="IAbstractedRepository{TEntity}"/>
/// </summary>
/// <typeparam name="TEntity">Entity type</typeparam>
public interface IDefaultOps<TEntity> where TEntity : class
{
    /// <summary>
    ///     Get the given instance key.
    /// </summary>
    /// <param name="entity">Entity instance to get the key on.</param>
    /// <returns>The instance key.</returns>
    object GetEntityKey(TEntity entity);

    /// <summary>
    ///     Add an auto update property.
    /// </summary>
    /// <param name="update">Auto update action, always performed on entities update or create.</param>
    /// <returns>Returns the same ops object.</returns>
    IDefaultOps<TEntity> AddAutoUpdate(Action<TEntity> update);

    /// <summary>
    ///     Add an auto update property.
    /// </summary>
    /// <param name="when">Conditional predicate to test to enable the given auto update.</param>
    /// <param name="then">Auto update action, performed if the predicate is <c>true</c>.</param>
    /// <param name="otherwise">Auto update action when the predicate is <c>false</c>.</param>
    /// <returns>Returns the same ops object.</returns>
    IDefaultOps<TEntity> AddAutoUpdate(Func<TEntity, bool> when, Action<TEntity> then, Action<TEntity>? otherwise = null);

    /// <summary>
    ///     Add an auto update property.
    /// </summary>
    /// <param name="autoUpdater">Auto update object.</param>
    /// <returns>Returns the same ops object.</returns>
    IDefaultOps<TEntity> AddAutoUpdate(EntityAutoUpdater<TEntity> autoUpdater);
    #region Selections

    /// <summary>
    ///     Select all <typeparamref name="TEntity"/> entities in the database. This method is using the Task paradigm.
    /// </summary>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>An enumerable containing all <typeparamref name="TEntity"/> entities stored in the database.</returns>
    Task<IEnumerable<TEntity>> GetAllEntitiesAsync(Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);

    /// <summary>
    ///     Select all <typeparamref name="TEntity"/> entities in the database.
    /// </summary>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>An enumerable containing all <typeparamref name="TEntity"/> entities stored in the database.</returns>
    IEnumerable<TEntity> GetAllEntities(Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);

    /// <summary>
    ///     Select <typeparamref name="TEntity"/> entities from the database based on the given <paramref name="predicate"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="predicate">The predicate to find entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>An enumerable containing all <typeparamref name="TEntity"/> entities stored in the database matching the given predicate.</returns>
    Task<IEnumerable<TEntity>> FindManyAsync(Expression<Func<TEntity, bool>>? predicate = null, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);

    /// <summary>
    ///     Select <typeparamref name="TEntity"/> entities from the database based on the given <see cref="SmartSpecification{T}"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="smartSpecification">The smart specification to apply.</param>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>An enumerable containing all <typeparamref name="TEntity"/> entities stored in the database matching the given criteria.</returns>
    Task<IEnumerable<TEntity>> FindManyAsync(SmartSpecification<TEntity> smartSpecification, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);

    /// <summary>
    ///     Select <typeparamref name="TEntity"/> entities from the database based on the given <paramref name="predicate"/>.
    /// </summary>
    /// <param name="predicate">The predicate to find entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>An enumerable containing all <typeparamref name="TEntity"/> entities stored in the database matching the given predicate.</returns>
    IEnumerable<TEntity> FindMany(Expression<Func<TEntity, bool>>? predicate = null, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);

    /// <summary>
    ///     Select <typeparamref name="TEntity"/> entities from the database based on the given <see cref="SmartSpecification{T}"/>.
    /// </summary>
    /// <param name="smartSpecification">The smart specification to apply.</param>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>An enumerable containing all <typeparamref name="TEntity"/> entities stored in the database matching the given criteria.</returns>
    IEnumerable<TEntity> FindMany(SmartSpecification<TEntity> smartSpecification, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);

    /// <summary>
    ///     Select a single <typeparamref name="TEntity"/> entity in the database based on the given <paramref name="predicate"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="predicate">The predicate to find entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>A matching <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    Task<TEntity> FindOneAsync(Expression<Func<TEntity, bool>>? predicate = null, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);

    /// <summary>
    ///     Select a single <typeparamref name="TEntity"/> entity in the database based on the given <see cref="SmartSpecification{T}"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="smartSpecification">The smart specification to apply.</param>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>A matching <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    Task<TEntity> FindOneAsync(SmartSpecification<TEntity> smartSpecification, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);

    /// <summary>
    ///     Select a single <typeparamref name="TEntity"/> entity in the database based on the given <paramref name="predicate"/>.
    /// </summary>
    /// <param name="predicate">The predicate to find entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>A matching <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    TEntity FindOne(Expression<Func<TEntity, bool>>? predicate = null, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);

    /// <summary>
    ///     Select a single <typeparamref name="TEntity"/> entity in the database based on the given <see cref="SmartSpecification{T}"/>.
    /// </summary>
    /// <param name="smartSpecification">The smart specification to apply.</param>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>A matching <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    TEntity FindOne(SmartSpecification<TEntity> smartSpecification, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);

    /// <summary>
    ///     Find an unique <typeparamref name="TEntity"/> instance based on it's <paramref name="referenceKey"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="referenceKey">The reference key of the requested entity.</param>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>A matching <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    Task<TEntity> FindByKeyAsync(object referenceKey, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);

    /// <summary>
    ///     Find an unique <typeparamref name="TEntity"/> instance based on it's <paramref name="referenceKey"/>.
    /// </summary>
    /// <param name="referenceKey">The reference key of the requested entity.</param>
    /// <param name="queryConfig">Custom query configuration</param>
    /// <returns>A matching <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    TEntity FindByKey(object referenceKey, Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null);
    #endregion Selections
    #region Creation

    /// <summary>
    ///     Create a collection of new <typeparamref name="TEntity"/> entity and append it to the database. This method use the provided DTO and auto mapper if possible to automatically hydrate the entity properties.
    /// </summary>
    /// <param name="dtoModels">Provide a collection of DTO models from which to extract the data.</param>
    /// <typeparam name="TDto">The DTO model type.</typeparam>
    /// <returns>Returns a created <typeparamref name="TEntity"/> instances collection.</returns>
    Task<IEnumerable<TEntity>> CreateEntitiesAsync<TDto>(IEnumerable<TDto> dtoModels) where TDto : class;

    /// <summary>
    ///     Create a collection of new <typeparamref name="TEntity"/> entity and append it to the database. This method use the provided DTO and auto mapper if possible to automatically hydrate the entity properties.
    /// </summary>
    /// <param name="dtoModels">Provide a collection of DTO models from which to extract the data.</param>
    /// <typeparam name="TDto">The DTO model type.</typeparam>
    /// <returns>Returns a created <typeparamref name="TEntity"/> instances collection.</returns>
    IEnumerable<TEntity> CreateEntities<TDto>(IEnumerable<TDto> dtoModels) where TDto : class;

    /// <summary>
    ///     Create a new <typeparamref name="TEntity"/> entity instance and append it to the database. This method use the provided DTO and auto mapper if possible to automatically hydrate the entity properties. This method is using the Task paradigm.
    /// </summary>
    /// <param name="dtoModel">Provide a DTO model from which to extract the data.</param>
    /// <typeparam name="TDto">The DTO model type.</typeparam>
    /// <returns>Returns a created <typeparamref name="TEntity"/> instance.</returns>
    Task<TEntity> CreateEntityAsync<TDto>(TDto dtoModel) where TDto : class;

    /// <summary>
    ///     Create a new <typeparamref name="TEntity"/> entity instance and append it to the database. This method use the provided DTO and auto mapper if possible to automatically hydrate the entity properties.
    /// </summary>
    /// <param name="dtoModel">Provide a DTO model from which to extract the data.</param>
    /// <typeparam name="TDto">The DTO model type.</typeparam>
    /// <returns>Returns a created <typeparamref name="TEntity"/> instance.</returns>
    TEntity CreateEntity<TDto>(TDto dtoModel) where TDto : class;
    #endregion Creation
    #region Update

    /// <summary>
    ///     Update a set of <typeparamref name="TEntity"/> entities on the database based on the given <paramref name="predicate"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="predicate">The predicate on which to update entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="updateAction">The action applied to the requested entities.</param>
    /// <returns>The updated <typeparamref name="TEntity"/> instances.</returns>
    Task<IEnumerable<TEntity>> UpdateEntitiesAsync(Expression<Func<TEntity, bool>>? predicate, Action<TEntity> updateAction);

    /// <summary>
    ///     Update a set of <typeparamref name="TEntity"/> entities on the database based on the given <paramref name="predicate"/>.
    /// </summary>
    /// <param name="predicate">The predicate on which to update entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="updateAction">The action applied to the requested entities.</param>
    /// <returns>The updated <typeparamref name="TEntity"/> instances.</returns>
    IEnumerable<TEntity> UpdateEntities(Expression<Func<TEntity, bool>>? predicate, Action<TEntity> updateAction);

    /// <summary>
    ///     Update a set of <typeparamref name="TEntity"/> entities on the database based on the given <paramref name="predicate"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="predicate">The predicate on which to update entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="dtoModel">The DTO to convert.</param>
    /// <typeparam name="TDto">The DTO model type.</typeparam>
    /// <returns>The updated <typeparamref name="TEntity"/> instances.</returns>
    Task<IEnumerable<TEntity>> UpdateEntitiesAsync<TDto>(Expression<Func<TEntity, bool>>? predicate, TDto dtoModel) where TDto : class;

    /// <summary>
    ///     Update a set of <typeparamref name="TEntity"/> entities on the database based on the given <paramref name="predicate"/>.
    /// </summary>
    /// <param name="predicate">The predicate on which to update entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="dtoModel">The DTO to convert.</param>
    /// <typeparam name="TDto">The DTO model type.</typeparam>
    /// <returns>The updated <typeparamref name="TEntity"/> instances.</returns>
    IEnumerable<TEntity> UpdateEntities<TDto>(Expression<Func<TEntity, bool>>? predicate, TDto dtoModel) where TDto : class;

    /// <summary>
    ///     Update a single <typeparamref name="TEntity"/> entity on the database based on the given <paramref name="predicate"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="predicate">The predicate on which to update entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="updateAction">The action applied to the requested entity.</param>
    /// <returns>An updated <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    Task<TEntity> UpdateEntityAsync(Expression<Func<TEntity, bool>>? predicate, Action<TEntity> updateAction);

    /// <summary>
    ///     Update a single <typeparamref name="TEntity"/> entity on the database based on the given <paramref name="predicate"/>.
    /// </summary>
    /// <param name="predicate">The predicate on which to update entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="updateAction">The action applied to the requested entity.</param>
    /// <returns>An updated <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    TEntity UpdateEntity(Expression<Func<TEntity, bool>>? predicate, Action<TEntity> updateAction);

    /// <summary>
    ///     Update a single <typeparamref name="TEntity"/> entity on the database based on the given <paramref name="predicate"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="predicate">The predicate on which to update entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="dtoModel">The DTO to convert.</param>
    /// <typeparam name="TDto">The DTO model type.</typeparam>
    /// <returns>An updated <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    Task<TEntity> UpdateEntityAsync<TDto>(Expression<Func<TEntity, bool>>? predicate, TDto dtoModel) where TDto : class;

    /// <summary>
    ///     Update a single <typeparamref name="TEntity"/> entity on the database based on the given <paramref name="predicate"/>.
    /// </summary>
    /// <param name="predicate">The predicate on which to update entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <param name="dtoModel">The DTO to convert.</param>
    /// <typeparam name="TDto">The DTO model type.</typeparam>
    /// <returns>An updated <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    TEntity UpdateEntity<TDto>(Expression<Func<TEntity, bool>>? predicate, TDto dtoModel) where TDto : class;

    /// <summary>
    ///     Update a single <typeparamref name="TEntity"/> entity on the database based on it's <paramref name="referenceKey"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="referenceKey">The reference key of the requested entity to be updated.</param>
    /// <param name="updateAction">The action applied to the requested entity.</param>
    /// <returns>An updated <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    Task<TEntity> UpdateEntityByKeyAsync(object referenceKey, Action<TEntity> updateAction);

    /// <summary>
    ///     Update a single <typeparamref name="TEntity"/> entity on the database based on it's <paramref name="referenceKey"/>.
    /// </summary>
    /// <param name="referenceKey">The reference key of the requested entity to be updated.</param>
    /// <param name="updateAction">The action applied to the requested entity.</param>
    /// <returns>An updated <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    TEntity UpdateEntityByKey(object referenceKey, Action<TEntity> updateAction);

    /// <summary>
    ///     Update a single <typeparamref name="TEntity"/> entity on the database based on it's <paramref name="referenceKey"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="referenceKey">The reference key of the requested entity to be updated.</param>
    /// <param name="dtoModel">The DTO to convert.</param>
    /// <typeparam name="TDto">The DTO model type.</typeparam>
    /// <returns>An updated <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    Task<TEntity> UpdateEntityByKeyAsync<TDto>(object referenceKey, TDto dtoModel) where TDto : class;

    /// <summary>
    ///     Update a single <typeparamref name="TEntity"/> entity on the database based on it's <paramref name="referenceKey"/>.
    /// </summary>
    /// <param name="referenceKey">The reference key of the requested entity to be updated.</param>
    /// <param name="dtoModel">The DTO to convert.</param>
    /// <typeparam name="TDto">The DTO model type.</typeparam>
    /// <returns>An updated <typeparamref name="TEntity"/> instance; or <see langword="null"/> if none is found.</returns>
    TEntity UpdateEntityByKey<TDto>(object referenceKey, TDto dtoModel) where TDto : class;
    #endregion Update
    #region Deletion

    /// <summary>
    ///     Mark a set of <typeparamref name="TEntity"/> entities to be removed on the database based on the given <paramref name="predicate"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="predicate">The predicate on which to remove entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <returns>Returns the number of deleted rows.</returns>
    Task<int> DeleteEntitiesAsync(Expression<Func<TEntity, bool>>? predicate);

    /// <summary>
    ///     Mark a set of <typeparamref name="TEntity"/> entities to be removed on the database based on the given <paramref name="predicate"/>.
    /// </summary>
    /// <param name="predicate">The predicate on which to remove entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <returns>Returns the number of deleted rows.</returns>
    int DeleteEntities(Expression<Func<TEntity, bool>>? predicate);

    /// <summary>
    ///     Mark a single <typeparamref name="TEntity"/> entity to be removed from the database based on the given <paramref name="predicate"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="predicate">The predicate on which to remove entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <returns>Returns <see langword="true"/> if an instance was deleted; <see langword="false"/> otherwise.</returns>
    Task<bool> DeleteEntityAsync(Expression<Func<TEntity, bool>>? predicate);

    /// <summary>
    ///     Mark a single <typeparamref name="TEntity"/> entity to be removed from the database based on the given <paramref name="predicate"/>.
    /// </summary>
    /// <param name="predicate">The predicate on which to remove entities, default to <see langword="null"/> as this method use key based selection by default.</param>
    /// <returns>Returns <see langword="true"/> if an instance was deleted; <see langword="false"/> otherwise.</returns>
    bool DeleteEntity(Expression<Func<TEntity, bool>>? predicate);

    /// <summary>
    ///     Mark a single <typeparamref name="TEntity"/> entity to be removed from the database based on it's <paramref name="referenceKey"/>. This method is using the Task paradigm.
    /// </summary>
    /// <param name="referenceKey">The reference key of the requested entity to be deleted.</param>
    /// <returns>Returns <see langword="true"/> if an instance was deleted; <see langword="false"/> otherwise.</returns>
    Task<bool> DeleteEntityByKeyAsync(object referenceKey);

    /// <summary>
    ///     Mark a single <typeparamref name="TEntity"/> entity to be removed from the database based on it's <paramref name="referenceKey"/>.
    /// </summary>
    /// <param name="referenceKey">The reference key of the requested entity to be deleted.</param>
    /// <returns>Returns <see langword="true"/> if an instance was deleted; <see langword="false"/> otherwise.</returns>
    bool DeleteEntityByKey(object referenceKey);
    #endregion Deletion
}
