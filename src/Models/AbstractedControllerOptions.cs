/*
 * Groups one options object per endpoint of the abstracted controller. Each section is created up
 * front and exposed get-only, so callers configure it in place through its fluent methods instead
 * of replacing it.
 */
using Aldavo.Environment.Abstractions.Models.EndpointOptions;

namespace Aldavo.Environment.Abstractions.Models;

public class AbstractedControllerOptions<TEntity, TAddDtoModel, TEditDtoModel>
	where TEntity : class
	where TAddDtoModel : class
	where TEditDtoModel : class
{
	public GetAllOptions<TEntity> GetAll { get; } = new GetAllOptions<TEntity>();

	public AddSingleOptions<TEntity, TAddDtoModel> AddSingle { get; } = new AddSingleOptions<TEntity, TAddDtoModel>();

	public GetSingleOptions<TEntity> GetSingle { get; } = new GetSingleOptions<TEntity>();

	public EditSingleOptions<TEntity, TEditDtoModel> EditSingle { get; } = new EditSingleOptions<TEntity, TEditDtoModel>();

	public DeleteSingleOptions<TEntity> DeleteSingle { get; } = new DeleteSingleOptions<TEntity>();
}
