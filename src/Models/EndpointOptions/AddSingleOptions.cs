/*
 * Fluent settings for the create endpoint. Each method stores its argument in a privately set
 * property and returns the same instance, so calls can be chained. A later call overwrites an
 * earlier one. A null delegate makes the controller skip that step.
 */
using System;
using JetBrains.Annotations;

namespace Aldavo.Environment.Abstractions.Models.EndpointOptions;

[PublicAPI]
public sealed class AddSingleOptions<TEntity, TAddDtoModel>
	where TEntity : class
	where TAddDtoModel : class
{
	public bool Disabled { get; private set; } = false;

	public Func<TAddDtoModel, bool> AuthChecker { get; private set; } = null;

	public Func<TEntity, TEntity> ResponseProcessor { get; private set; } = null;

	/// <summary>
	/// Receives the incoming DTO before the auth check and the repository create; having no return
	/// value, it can only act on that object.
	/// </summary>
	public Action<TAddDtoModel> TransformBeforeCreate { get; private set; } = null;

	public AddSingleOptions<TEntity, TAddDtoModel> IsDisabled(bool isDisabled)
	{
		Disabled = isDisabled;
		return this;
	}

	public AddSingleOptions<TEntity, TAddDtoModel> CheckAuth(Func<TAddDtoModel, bool> authChecker)
	{
		AuthChecker = authChecker;
		return this;
	}

	public AddSingleOptions<TEntity, TAddDtoModel> ProcessResponse(Func<TEntity, TEntity> responseProcessor)
	{
		ResponseProcessor = responseProcessor;
		return this;
	}

	public AddSingleOptions<TEntity, TAddDtoModel> TransformDto(Action<TAddDtoModel> transformAction)
	{
		TransformBeforeCreate = transformAction;
		return this;
	}
}
