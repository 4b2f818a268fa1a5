/*
 * Fluent settings for the single-item read endpoint. Each method sets one privately settable
 * property and returns this for chaining. Null delegates are skipped by the controller.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Environment.Abstractions.Models.EndpointOptions;

[PublicAPI]
public sealed class GetSingleOptions<TEntity> where TEntity : class
{
	public bool Disabled { get; private set; } = false;

	/// <summary>
	/// Called only with an entity that was found; a missing key fails before reaching it.
	/// </summary>
	public Func<TEntity, bool> AuthChecker { get; private set; } = null;

	public Func<DbSet<TEntity>, IQueryable<TEntity>> DbSetConfigurator { get; private set; } = null;

	/// <summary>
	/// Its return value, not the loaded entity, is what the endpoint sends back.
	/// </summary>
	public Func<TEntity, TEntity> ResponseProcessor { get; private set; } = null;

	public GetSingleOptions<TEntity> IsDisabled(bool isDisabled)
	{
		Disabled = isDisabled;
		return this;
	}

	public GetSingleOptions<TEntity> CheckAuth(Func<TEntity, bool> authChecker)
	{
		AuthChecker = authChecker;
		return this;
	}

	public GetSingleOptions<TEntity> ConfigureDbSet(
		Func<DbSet<TEntity>, IQueryable<TEntity>> dbSetConfigurator)
	{
		DbSetConfigurator = dbSetConfigurator;
		return this;
	}

	public GetSingleOptions<TEntity> ProcessResponse(Func<TEntity, TEntity> responseProcessor)
	{
		ResponseProcessor = responseProcessor;
		return this;
	}
}
