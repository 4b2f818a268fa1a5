/*
 * Base repository over an EF Core DbContext that hands out a single, lazily created DefaultOps
 * instance. It also offers empty virtual hooks that subclasses can override.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Aldavo.Environment.Abstractions.DefaultOps;
using Aldavo.Environment.Abstractions.Models;

namespace Aldavo.Environment.Abstractions;

[PublicAPI]
public class AbstractedRepository<TEntity, TDbContext> : IAbstractedRepository<TEntity>
	where TEntity : class
	where TDbContext : DbContext
{
	protected readonly TDbContext DbContext;

	public AbstractedRepository(TDbContext dbContext) => DbContext = dbContext;

	/// <summary>
	/// Created on the first call and reused afterwards; the context and this repository are passed
	/// to it.
	/// </summary>
	public IDefaultOps<TEntity> DefaultOps()
		=> _defaultOperations ?? (_defaultOperations = new DefaultOps<TEntity, TDbContext>(DbContext, this));

	private IDefaultOps<TEntity> _defaultOperations = null;

	public virtual void OnEntitiesSaved(IEnumerable<SavedEntity<TEntity>> savedEntities)
	{ }

	public virtual void OnEntitiesCreated(IEnumerable<SavedEntity<TEntity>> savedEntities)
	{ }

	public virtual void OnEntitiesUpdated(IEnumerable<SavedEntity<TEntity>> savedEntities)
	{ }

	/// <summary>
	/// Unlike the other hooks, this one receives plain entities rather than SavedEntity wrappers.
	/// </summary>
	public virtual void OnEntitiesDeleting(IEnumerable<TEntity> entities)
	{ }
}
