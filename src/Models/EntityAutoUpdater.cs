/*
 * Holds a condition and two actions on an entity, all null by default; nothing here evaluates
 * them.
 */
using System;
using JetBrains.Annotations;

namespace Aldavo.Environment.Abstractions.Models;

[PublicAPI]
public class EntityAutoUpdater<TEntity> where TEntity : class
{
	public Func<TEntity, bool> When { get; set; } = null;
	public Action<TEntity>     Then { get; set; } = null;
	public Action<TEntity>     Otherwise { get; set; } = null;
} 
