using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Environment.Abstractions.Helpers;

/// <summary>
/// Caches each entity type's single primary-key property name for the life of the process.
/// </summary>
public static class EntityKeyPropertyCache
{
	/// <summary>
	/// A plain Dictionary with no locking, so concurrent first lookups rely on TryAdd keeping
	/// whichever value lands first.
	/// </summary>
	private static readonly Dictionary<Type, string> CachedKeyProperties = new();

	/// <summary>
	/// Return the column UID name of the <see cref="TEntity"/>.
	/// For MySQL, SqlServer an SQLite the default value is <code>Id</code> 
	/// </summary>
	/// <typeparam name="TEntity">Entity type of which the UID will be retrieved.
	/// it should literally has the same name of the table coming from de Database.</typeparam>
	/// <typeparam name="TDbContext">Type of the DbContext containing <see cref="TEntity"/></typeparam>
	/// <returns>Name of the column that store the UID, that will never return <see langword="default"/>.</returns>
	/// <exception cref="ArgumentNullException"><code>dbContext</code> cannot be null.</exception>
	/// <exception cref="Exception">If anything goes wrong.</exception>
	public static string GetPrimaryKeyPropertyName<TEntity, TDbContext>(TDbContext dbContext)
		where TEntity : class
		where TDbContext : DbContext
	{
		if (dbContext is null) {
			throw new ArgumentNullException(nameof(dbContext));
		}

		Type entityType = typeof(TEntity);

		if (CachedKeyProperties.ContainsKey(entityType)) {
			return CachedKeyProperties[entityType];
		}

		string propertyName = null;

		var entityTypeInfo = dbContext.Model.FindEntityType(entityType);
		if (entityTypeInfo == null) {
			throw new InvalidOperationException($"Provided DbContext {typeof(TDbContext).FullName} does not contain {typeof(TEntity).FullName}");
		}

		// Only single-column keys are supported; a composite or missing key leaves the name null.
		var primaryKeyProperties = entityTypeInfo.FindPrimaryKey()?.Properties;

		// The UID of Every table is always one.
		if (primaryKeyProperties?.Count == 1) {
			propertyName = primaryKeyProperties[0].Name;
		}

		// A null name is also cached, so that type throws on this call and on every later call
		// without consulting the model again.
		CachedKeyProperties.TryAdd(entityType, propertyName);

		var uidName = CachedKeyProperties[entityType];
		if (string.IsNullOrEmpty(uidName)) {
			throw new Exception($"Error saving and retrieving the primaryKey for entity {entityType.FullName}");
		}

		return uidName;
	}
}
