/*
 * Fluent settings for the list endpoint. Each method sets one privately settable property and
 * returns this so calls chain. GetAllExtension can bypass the whole object with an override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Environment.Abstractions.Models.EndpointOptions;

[PublicAPI]
public sealed class GetAllOptions<TEntity> where TEntity : class
{
	public bool Disabled { get; private set; } = false;

	/// <summary>
	/// Takes no arguments because it runs before anything is queried.
	/// </summary>
	public Func<bool> AuthChecker { get; private set; } = null;

	public Func<DbSet<TEntity>, IQueryable<TEntity>> DbSetConfigurator { get; private set; } = null;

	/// <summary>
	/// Used only when GetAllExtension gets no predicate of its own; it is kept as an expression
	/// tree so it can be handed to FindManyAsync.
	/// </summary>
	public Expression<Func<TEntity, bool>> Predicate { get; private set; } = null;

	/// <summary>
	/// Works on the whole loaded sequence, so it can filter, reorder or map the list after the
	/// query.
	/// </summary>
	public Func<IEnumerable<TEntity>, IEnumerable<TEntity>> ResponseProcessor { get; private set; } = null;

	public GetAllOptions<TEntity> IsDisabled(bool isDisabled)
	{
		Disabled = isDisabled;
		return this;
	}

	public GetAllOptions<TEntity> CheckAuth(Func<bool> authChecker)
	{
		AuthChecker = authChecker;
		return this;
	}

	public GetAllOptions<TEntity> ConfigureDbSet(
		Func<DbSet<TEntity>, IQueryable<TEntity>> dbSetConfigurator)
	{
		DbSetConfigurator = dbSetConfigurator;
		return this;
	}

	public GetAllOptions<TEntity> SetPredicate(Expression<Func<TEntity, bool>> predicate)
	{
		Predicate = predicate;
		return this;
	}

	public GetAllOptions<TEntity> ProcessResponse(
		Func<IEnumerable<TEntity>, IEnumerable<TEntity>> responseProcessor)
	{
		ResponseProcessor = responseProcessor;
		return this;
	}
}
