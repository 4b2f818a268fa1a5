/*
 * Finds an entity's single primary key property name in a DbContext model and remembers it per
 * entity type, so later calls skip the model lookup.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Aldavo.Environment.Abstractions.Helpers;

public static class EntityKeyPropertyCache {
	/// <summary>
	/// Keyed by entity type only, so a name cached through one context type answers for any other.
	/// </summary>
	private static readonly ConcurrentDictionary<Type, string> CachedKeyProperties = new ();

	public static string? GetPrimaryKeyPropertyName<TEntity, TDbContext>(TDbContext dbContext)
		where TEntity : class
		where TDbContext : DbContext {
		if (dbContext is null) {
			throw new ArgumentNullException(nameof(dbContext));
		}

		var type = typeof(TEntity);
		if (CachedKeyProperties.ContainsKey(type)) {
			return CachedKeyProperties[type];
		}

		string primaryKey;
		var entityType = dbContext.Model.FindEntityType(type);
		if (entityType is null) {
			throw new InvalidOperationException("Provided DbContext " + typeof(TDbContext).FullName + " does not contain " + typeof(TEntity).FullName);
		}

		var primaryKeyProperties = entityType.FindPrimaryKey()?.Properties;
		// Missing keys (null count) and composite keys return null without caching, which repeats
		// the lookup on every call.
		if (primaryKeyProperties?.Count == 1) {
			primaryKey = primaryKeyProperties[0].Name;
		}
		else {
			return null;
		}

		// TryAdd keeps any existing entry, and the read-back returns whatever the dictionary
		// holds.
		CachedKeyProperties.TryAdd(type, primaryKey);
		var primaryKeyProperty = CachedKeyProperties[type];
		if (string.IsNullOrEmpty(primaryKeyProperty)) {
			throw new Exception("Error saving and retrieving the primaryKey for entity " + type.FullName);
		}

		return primaryKeyProperty;
	}
}
