/*
 * Fluent settings for the update endpoint. Each method sets one privately settable property and
 * returns this for chaining, and a later call overwrites an earlier one. A null delegate makes the
 * controller skip that step. In the controller the order is: lookup, transform, auth, update,
 * response processing.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Environment.Abstractions.Models.EndpointOptions;

[PublicAPI]
public sealed class EditSingleOptions<TEntity, TEditDtoModel>
	where TEntity : class
	where TEditDtoModel : class
{
	public bool Disabled { get; private set; } = false;

	/// <summary>
	/// Receives the entity as loaded and the DTO, after TransformBeforeEdit has run.
	/// </summary>
	public Func<TEntity, TEditDtoModel, bool> AuthChecker { get; private set; } = null;

	public Func<DbSet<TEntity>, IQueryable<TEntity>> DbSetConfigurator { get; private set; } = null;

	/// <summary>
	/// Runs after the lookup and before authorization; the repository update later receives only
	/// the key and the DTO.
	/// </summary>
	public Action<TEntity, TEditDtoModel> TransformBeforeEdit { get; private set; } = null;

	/// <summary>
	/// Applied to the entity the repository returns from the update.
	/// </summary>
	public Func<TEntity, TEntity> ResponseProcessor { get; private set; } = null;

	public EditSingleOptions<TEntity, TEditDtoModel> IsDisabled(bool isDisabled)
	{
		Disabled = isDisabled;
		return this;
	}

	public EditSingleOptions<TEntity, TEditDtoModel> CheckAuth(Func<TEntity, TEditDtoModel, bool> authChecker)
	{
		AuthChecker = authChecker;
		return this;
	}

	public EditSingleOptions<TEntity, TEditDtoModel> ConfigureDbSet(
		Func<DbSet<TEntity>, IQueryable<TEntity>> dbSetConfigurator)
	{
		DbSetConfigurator = dbSetConfigurator;
		return this;
	}

	public EditSingleOptions<TEntity, TEditDtoModel> ProcessResponse(Func<TEntity, TEntity> responseProcessor)
	{
		ResponseProcessor = responseProcessor;
		return this;
	}

	public EditSingleOptions<TEntity, TEditDtoModel> TransformDto(Action<TEntity, TEditDtoModel> transformAction)
	{
		TransformBeforeEdit = transformAction;
		return this;
	}
}
