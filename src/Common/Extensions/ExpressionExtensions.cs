using System;
using System.Linq.Expressions;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore.Query;

namespace Aldavo.Environment.Common.Extensions.Expressions;

[PublicAPI]
public static class ExpressionExtensions
{
	/// <summary>
	/// OR-s two predicates into one lambda over the left one's parameter, so a LINQ provider such as
	/// EF Core can still translate the result.
	/// </summary>
	public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left,
	                                              Expression<Func<T, bool>>      right)
	{
		Expression rightBody = ReplacingExpressionVisitor.Replace(right.Parameters[0], left.Parameters[0], right.Body);

		return Expression.Lambda<Func<T, bool>>(Expression.OrElse(left.Body, rightBody), left.Parameters);
	}
}
