/*
 * Exposes generic REST endpoints (list, create, read, update, delete) over a repository, each
 * gated by per-endpoint options. A subclass calls Configure to fill an options object. Each action
 * then reads its own section of that object to decide whether it is disabled, which auth delegate
 * to run, how to shape the query where one applies, and how to post-process the response. All data
 * access goes through the repository's DefaultOps. The read, edit and delete endpoints load the
 * entity by integer key first, so a missing id produces NotFoundException before any auth check
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Aldavo.Environment.Abstractions.Models;
using Aldavo.Environment.Abstractions.Models.EndpointOptions;
using Aldavo.Environment.Common.Assertion;
using Aldavo.Environment.Common.Exceptions;

namespace Aldavo.Environment.Abstractions;

[PublicAPI]
public abstract class AbstractedController<TRepository, TEntity, TAddDtoModel, TEditDtoModel> : ControllerBase
	where TRepository : IAbstractedRepository<TEntity>
	where TEntity : class
	where TAddDtoModel : class
	where TEditDtoModel : class
{
	/// <summary>
	/// Shared by every action; only DefaultOps() is called on it here.
	/// </summary>
	protected readonly TRepository Repository;

	protected AbstractedController(TRepository repository)
		=> Repository = repository;

	/// <summary>
	/// Builds a fresh options object, lets the callback fill it, then swaps it in. A second call
	/// therefore discards everything the first one set rather than merging with it. NonAction keeps
	/// MVC from routing it as an endpoint.
	/// </summary>
	[NonAction]
	protected virtual void Configure(
		Action<AbstractedControllerOptions<TEntity, TAddDtoModel, TEditDtoModel>> configController)
	{
		AbstractedControllerOptions<TEntity, TAddDtoModel, TEditDtoModel> options = new();

		configController.Invoke(options);

		_options = options;
	}

	protected AbstractedControllerOptions<TEntity, TAddDtoModel, TEditDtoModel> Options => _options;

	/// <summary>
	/// Starts as an all-default options object, so if Configure is never called every endpoint is
	/// enabled and has no hooks.
	/// </summary>
	private AbstractedControllerOptions<TEntity, TAddDtoModel, TEditDtoModel> _options = new();

	/// <summary>
	/// Not routed, but callable from subclasses or other actions. An override replaces the whole
	/// configured GetAll section, not single fields. The predicate argument wins over the
	/// configured predicate; when both are null, null is passed on to FindManyAsync.
	/// </summary>
	[NonAction]
	public async Task<IEnumerable<TEntity>> GetAllExtension(
		Expression<Func<TEntity, bool>> predicate = null,
		GetAllOptions<TEntity>          optionOverride = null)
	{
		GetAllOptions<TEntity> options = optionOverride ?? _options.GetAll;

		Assert.OrThrow<MethodNotAllowedException>(!options.Disabled);

		// The list auth delegate takes no argument because it runs before any data is loaded.
		if (options.AuthChecker != null) {
			Assert.OrThrow<UnauthorizedException>(options.AuthChecker.Invoke());
		}

		IEnumerable<TEntity> entities = await Repository
		                                     .DefaultOps()
		                                     .FindManyAsync(predicate ?? options.Predicate, options.DbSetConfigurator);

		return options.ResponseProcessor != null ? options.ResponseProcessor.Invoke(entities) : entities;
	}

	[HttpGet, ProducesResponseType(StatusCodes.Status200OK)]
	public virtual async Task<ActionResult<IEnumerable<TEntity>>> GetAll()
		=> Ok(await GetAllExtension(null));

	[HttpPost, ProducesResponseType(StatusCodes.Status200OK)]
	public virtual async Task<ActionResult<TEntity>> AddSingle([FromBody] TAddDtoModel entityData)
	{
		Assert.OrThrow<MethodNotAllowedException>(!_options.AddSingle.Disabled);

		// Apply custom configuration, that will only be applied if not null
		_options.AddSingle.TransformBeforeCreate?.Invoke(entityData);

		// The transform has already run, so the auth delegate sees the DTO as altered by it.
		if (_options.AddSingle.AuthChecker != null) {
			Assert.OrThrow<UnauthorizedException>(_options.AddSingle.AuthChecker.Invoke(entityData));
		}

		TEntity createdEntity = await Repository
		                             .DefaultOps()
		                             .CreateEntityAsync(entityData);
		// A null result from the repository is treated as a server fault, not a client error.
		Assert.IsNotNull<InternalServerErrorException>(createdEntity);

		return Ok(_options.AddSingle.ResponseProcessor == null
		                  ? createdEntity
		                  : _options.AddSingle.ResponseProcessor.Invoke(createdEntity));
	}

	[HttpGet("{id:int}"), ProducesResponseType(StatusCodes.Status200OK), ProducesResponseType(StatusCodes.Status404NotFound)]
	public virtual async Task<ActionResult<TEntity>> GetSingle(int id)
	{
		Assert.OrThrow<MethodNotAllowedException>(!_options.GetSingle.Disabled);

		TEntity entity = await Repository
		                     .DefaultOps()
		                     .FindByKeyAsync(id, _options.GetSingle.DbSetConfigurator);
		// The lookup comes before authorization, so an unknown id yields NotFoundException
		// whatever the auth delegate would have decided.
		Assert.IsNotNull<NotFoundException>(entity);

		if (_options.GetSingle.AuthChecker != null) {
			Assert.OrThrow<UnauthorizedException>(_options.GetSingle.AuthChecker.Invoke(entity));
		}

		return Ok(_options.GetSingle.ResponseProcessor != null ? _options.GetSingle.ResponseProcessor.Invoke(entity) : entity);
	}

	[HttpPut("{id:int}"), ProducesResponseType(StatusCodes.Status200OK), ProducesResponseType(StatusCodes.Status404NotFound)]
	public virtual async Task<ActionResult<TEntity>> EditSingle(int id, [FromBody] TEditDtoModel model)
	{
		Assert.OrThrow<MethodNotAllowedException>(!_options.EditSingle.Disabled);

		TEntity entityToUpdate = await Repository
		                               .DefaultOps()
		                               .FindByKeyAsync(id, _options.EditSingle.DbSetConfigurator);
		Assert.IsNotNull<NotFoundException>(entityToUpdate);

		// Apply custom configuration, that will only be applied if not null
		_options.EditSingle.TransformBeforeEdit?.Invoke(entityToUpdate, model);

		// Auth sees both the stored entity and the DTO after TransformBeforeEdit has run on them.
		if (_options.EditSingle.AuthChecker != null) {
			Assert.OrThrow<UnauthorizedException>(_options.EditSingle.AuthChecker.Invoke(entityToUpdate, model));
		}

		// The update is issued by key with the DTO, not with the loaded entity. The earlier lookup
		// only serves the not-found check, the transform and the auth check.
		TEntity updatedEntity = await Repository
		                             .DefaultOps()
		                             .UpdateEntityByKeyAsync(id, model);
		Assert.IsNotNull<InternalServerErrorException>(updatedEntity);

		return Ok(_options.EditSingle.ResponseProcessor != null
		                  ? _options.EditSingle.ResponseProcessor.Invoke(updatedEntity)
		                  : updatedEntity);
	}

	[HttpDelete("{id:int}"), ProducesResponseType(StatusCodes.Status200OK), ProducesResponseType(StatusCodes.Status404NotFound)]
	public virtual async Task<ActionResult> DeleteOne(int id)
	{
		Assert.OrThrow<MethodNotAllowedException>(!_options.DeleteSingle.Disabled);

		TEntity entityToDelete = await Repository
		                              .DefaultOps()
		                              .FindByKeyAsync(id, _options.DeleteSingle.DbSetConfigurator);
		Assert.IsNotNull<NotFoundException>(entityToDelete);

		if (_options.DeleteSingle.AuthChecker != null) {
			Assert.OrThrow<UnauthorizedException>(_options.DeleteSingle.AuthChecker.Invoke(entityToDelete));
		}

		// DbSetConfigurator shaped only the lookup above; the delete itself goes by key.
		await Repository.DefaultOps().DeleteEntityByKeyAsync(id);

		return Ok();
	}
}
