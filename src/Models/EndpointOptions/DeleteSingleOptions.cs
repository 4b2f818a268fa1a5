/*
 * Fluent settings for the delete endpoint. Each method returns this so calls chain, and a later
 * call overwrites an earlier one.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Environment.Abstractions.Models.EndpointOptions;

[PublicAPI]
public sealed class DeleteSingleOptions<TEntity> where TEntity : class
{
	public bool Disabled { get; private set; } = false;

	public Func<TEntity, bool> AuthChecker { get; private set; } = null;

	/// <summary>
	/// Shapes only the lookup that checks the entity exists and feeds it to the auth delegate, for
	/// example by adding Include calls the check needs.
	/// </summary>
	public Func<DbSet<TEntity>, IQueryable<TEntity>> DbSetConfigurator { get; private set; } = null;

	public DeleteSingleOptions<TEntity> IsDisabled(bool isDisabled)
	{
		Disabled = isDisabled;
		return this;
	}

	public DeleteSingleOptions<TEntity> CheckAuth(Func<TEntity, bool> authChecker)
	{
		AuthChecker = authChecker;
		return this;
	}

	public DeleteSingleOptions<TEntity> ConfigureDbSet(
		Func<DbSet<TEntity>, IQueryable<TEntity>> dbSetConfigurator)
	{
		DbSetConfigurator = dbSetConfigurator;
		return this;
	}
}
