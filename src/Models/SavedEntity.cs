/*
 * Pairs an entity with a DTO; the DTO is typed as object, so any DTO type fits.
 */
using JetBrains.Annotations;

namespace Aldavo.Environment.Abstractions.Models;

[PublicAPI]
public class SavedEntity<TEntity> where TEntity : class
{
	public object Dto { get; set; } = null;

	private TEntity _entity = null;

	public TEntity Entity
	{
		get => _entity;
		set => _entity = value;
	}
}
