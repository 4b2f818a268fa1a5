using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Aldavo.Environment.Common.Extensions.Expressions;
using Aldavo.Environment.Common.Extensions.Strings;

namespace Aldavo.Environment.Abstractions.Models;

/// <summary>
/// Builds a filter predicate, sort fields and projection fields from query-string values.
/// </summary>
[PublicAPI]
public class SmartSpecification<TEntity> where TEntity : class
{
	private const char FieldsSeparator = ',';

	// Field that are reserverd, these cannot be used as model property name.
	private const string OrderByField = "orderBy";
	private const string IncludeField = "include";
	private const string SelectField = "project";

	/// <summary>
	/// These keys are compared case-insensitively and never become filter terms.
	/// </summary>
	private static readonly string[] ManagedFields = { OrderByField, IncludeField, SelectField };

	private static ConstantExpression NullConstant => Expression.Constant(null, typeof(object));

	/// <summary>
	/// This predicate will always return the empty list.
	/// It is used as a <see langword="default" /> to start the dynamic creation of the <see cref="Expression{FuncOfTEntity}" />
	/// </summary>
	private static Expression<Func<T, bool>> False<T>() => _ => false;

	/// <summary>
	/// Null means no filter was requested.
	/// </summary>
	public readonly Expression<Func<TEntity, bool>> SmartPredicate = null;

	public readonly IEnumerable<string> SmartOrderByFields = Array.Empty<string>();

	public readonly IEnumerable<string> SmartSelectFields = Array.Empty<string>();

	#region CONSTRUCTORS

	public SmartSpecification(IQueryCollection queryCollection)
	{
		this.SmartPredicate   = BuildSmartPredicate(queryCollection);
		this.SmartOrderByFields = BuildSmartOrderBy(queryCollection);
		this.SmartSelectFields  = BuildSmartSelect(queryCollection);
	}

	public SmartSpecification(Dictionary<string, string> smartFilter,
	                          IEnumerable<string>        orderBy,
	                          IEnumerable<string>        select)
	{
		this.SmartPredicate     = BuildSmartPredicate(smartFilter);
		this.SmartOrderByFields = BuildSmartOrderBy(orderBy);
		this.SmartSelectFields  = BuildSmartSelect(select);
	}

	#endregion

	/// <summary>
	/// Every query key that is not reserved is treated as a candidate filter term; keys that match
	/// no property are dropped later.
	/// </summary>
	private static Expression<Func<TEntity, bool>> BuildSmartPredicate(IQueryCollection queryCollection)
	{
		// Get the list of valid fields in the QueryString to use for the smart filter.
		string[] validQueryStringFields =
			queryCollection.Keys
			               .Where(key => !ManagedFields
			                            .Any(field => field.Equals(key, StringComparison.OrdinalIgnoreCase)))
			               .ToArray();

		if (!validQueryStringFields.Any()) return null;

		// Only used non reserved field in smart filter.
		Dictionary<string, string> smartFilterDictionary = new();
		foreach (string field in validQueryStringFields) {
			if (queryCollection.TryGetValue(field, out StringValues value)) {
				// Repeated keys are joined by StringValues.ToString, e.g. "a,b", and matched as
				// one substring.
				smartFilterDictionary.Add(field, value.ToString());
			}
		}

		return BuildSmartPredicate(smartFilterDictionary);
	}

	private static Expression<Func<TEntity, bool>> BuildSmartPredicate(
		Dictionary<string, string> dictionary)
	{
		// Starting from an always-false seed lets each property term be OR-ed in; if no property
		// matches, the predicate stays false and matches nothing.
		Expression<Func<TEntity, bool>> predicate = False<TEntity>();

		if (!dictionary.Keys.Any()) return null;

		// Only properties with a non-virtual getter qualify, which leaves out EF navigation
		// properties; property and key names are matched ignoring case.
		var properties =
			typeof(TEntity).GetProperties()
			               .Where(p => p.GetGetMethod()?.IsVirtual == false                           &&
			                           dictionary.Keys.Any(key => p.Name.Equals(key,
				                                                       StringComparison.OrdinalIgnoreCase)));

		foreach (PropertyInfo property in properties) {
			// Build predicate
			ParameterExpression  arg           = Expression.Parameter(typeof(TEntity), "x");
			MemberExpression     item          = Expression.Property(arg, property);
			var                  itemAsObject  = Expression.Convert(item, typeof(object));
			// The null guard comes first so that ToString and Contains are never invoked on a null
			// value.
			var                  notNull       = Expression.NotEqual(itemAsObject, NullConstant);
			var                  itemToString  = Expression.Call(item, nameof(ToString), null);
			ConstantExpression   constantValue = Expression.Constant(dictionary
				                                                         .First(pair => property.Name.Equals(pair.Key, StringComparison.OrdinalIgnoreCase))
				                                                         .Value);
			
			MethodCallExpression contains;

			// NOTE: Since we cannot use a collection (such es ICollection<ProjectType>) or a navigation field (like has an ID but also a property that reference it (like Genre -> GenreDetails) in the FuncOfTEntity that needs to be converted to Queryable from Client-side evaluation, EF throw exception.
			// NOTE: Contains cannot be used on not string type (non-primitive type).
			if (property.PropertyType == typeof(string)) {
				// Search using contains LIKE functionality, for string match.
				contains = Expression.Call(item, nameof(string.Contains), null, constantValue);
			}
			else {
				// Search using contains LIKE functionality, for numeric match.
				contains = Expression.Call(itemToString, nameof(string.Contains), null, constantValue);
			}

			LambdaExpression lambda = Expression.Lambda(Expression.AndAlso(notNull, contains), arg);

			// Terms are OR-ed, so ?title=a&author=b returns records matching either term.
			predicate = predicate.Or((Expression<Func<TEntity, bool>>) lambda);
		}

		return predicate;
	}

	private static IEnumerable<string> BuildSmartOrderBy(IQueryCollection queryCollection)
	{
		// res=api/book?orderBy=title&id=1
		bool hasOrderBy = queryCollection.Keys.Contains(OrderByField);
		bool isOrderByValid =
			queryCollection.TryGetValue(OrderByField, out var value) &&
			!string.IsNullOrEmpty(value);

		// A missing or empty orderBy gives an empty list, meaning no ordering.
		if (!hasOrderBy || !isOrderByValid) return new string[] { };

		// Parse values -> Title (or) Title,Description
		var orderByValues = value.ToString();

		var fields = orderByValues.Split(FieldsSeparator);

		return BuildSmartOrderBy(fields);
	}

	/// <summary>
	/// Spaces are removed and a leading '-' means descending, e.g. "title,-year" becomes "Title",
	/// "Year desc".
	/// </summary>
	private static IEnumerable<string> BuildSmartOrderBy(IEnumerable<string> rawFields)
		=> rawFields
		  .Select(field => field.Replace(" ", string.Empty))
		  .Where(field => !string.IsNullOrEmpty(field))
		  .Select(field => !field.StartsWith('-')
				          ? field.ToPascalCase()
				          : field[1..].ToPascalCase() + " desc" // Desc PropertyName
			          );

	private static IEnumerable<string> BuildSmartSelect(IQueryCollection queryCollection)
	{
		// res=api/book?project=title,id
		bool hasSelect = queryCollection.Keys.Contains(SelectField);
		bool isSelectValid =
			queryCollection.TryGetValue(SelectField, out var value) &&
			!string.IsNullOrEmpty(value);

		if (!hasSelect || !isSelectValid) return new string[] { };

		// Parse values -> Title (or) Title,Description
		var selectValues = value.ToString();

		var fields = selectValues.Split(FieldsSeparator);

		return BuildSmartSelect(fields);
	}

	/// <summary>
	/// Unlike ordering, projection names are kept as given, without a case change.
	/// </summary>
	private static IEnumerable<string> BuildSmartSelect(IEnumerable<string> rawFields)
		=> rawFields.Select(field => field.Replace(" ", string.Empty))
		            .Where(field => !string.IsNullOrEmpty(field));
}
