using System;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;

namespace Aldavo.Environment.Helpers.Reflector;

/// <summary>
/// Property-by-name object mapping: <c>Reflector.Map(dto).Over(entity)</c> or
/// <c>dto.Map().ToNew&lt;TEntity&gt;()</c>.
/// </summary>
[PublicAPI]
public static class Reflector
{
	public static ReflectorMapper<TSource> Map<TSource>(this TSource source) where TSource : class
		=> new(source);
}

[PublicAPI]
public class ReflectorMapper<TSource> where TSource : class
{
	private readonly TSource _source;

	public ReflectorMapper(TSource source) => _source = source;

	/// <summary>
	/// Copies each readable property of the source onto the destination's writable property of the
	/// same name whose type accepts the value, and returns the destination.
	/// </summary>
	public TDestination Over<TDestination>(TDestination destination) where TDestination : class
	{
		foreach (PropertyInfo sourceProperty in _source.GetType().GetProperties()
		                                               .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)) {
			PropertyInfo? destinationProperty = destination.GetType().GetProperty(sourceProperty.Name);

			if (destinationProperty?.SetMethod?.IsPublic == true &&
			    destinationProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType)) {
				destinationProperty.SetValue(destination, sourceProperty.GetValue(_source));
			}
		}

		return destination;
	}

	/// <summary>
	/// Maps the source onto a new instance made by the type's parameterless constructor.
	/// </summary>
	public TDestination ToNew<TDestination>() where TDestination : class
		=> Over(Activator.CreateInstance<TDestination>());
}
