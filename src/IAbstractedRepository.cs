using Aldavo.Environment.Abstractions.DefaultOps;
using Aldavo.Environment.Abstractions.Models;

namespace Aldavo.Environment.Abstractions;

/// <summary>
///     Define a simple interface to expose the default exposed generic class accessor.
///     This interface also allow you to use the Class implicit DI.
///     A lifetime scoped instance is registered implicitly when extending this interface.
/// </summary>
/// <typeparam name="TEntity">Class type to access.</typeparam>
public interface IAbstractedRepository<TEntity> where TEntity : class
{
    /// <summary>
    ///     Default entities operations on <typeparamref name="TEntity"/>
    /// </summary>
    IDefaultOps<TEntity> DefaultOps();

    /// <summary>
    ///     Invoked when entities are saved on the database.
    /// </summary>
    /// <param name="savedEntities">The saved entities collection.</param>
    void OnEntitiesSaved(IEnumerable<SavedEntity<TEntity>> savedEntities);

    /// <summary>
    ///     Invoked when entities are newly saved on the database.
    /// </summary>
    /// <param name="savedEntities">The saved entities collection.</param>
    void OnEntitiesCreated(IEnumerable<SavedEntity<TEntity>> savedEntities);

    /// <summary>
    ///     Invoked when entities are updated on the database.
    /// </summary>
    /// <param name="savedEntities">The saved entities collection.</param>
    void OnEntitiesUpdated(IEnumerable<SavedEntity<TEntity>> savedEntities);

    /// <summary>
    ///     Invoked when entities are removed from the database.
    /// </summary>
    /// <param name="entities">The removed entities collection.</param>
    void OnEntitiesDeleting(IEnumerable<TEntity> entities);
}
