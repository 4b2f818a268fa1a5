using System;
using System.Linq;
using JetBrains.Annotations;

namespace Aldavo.Environment.Common.Extensions.Strings;

[PublicAPI]
public static class StringExtensions
{
	private static readonly char[] WordSeparators = { '_', '-', ' ' };

	/// <summary>
	/// Upper-cases the first letter of each word and drops the separators, e.g. "title" becomes
	/// "Title" and "created_at" becomes "CreatedAt"; other letters keep their case.
	/// </summary>
	public static string ToPascalCase(this string value)
		=> string.Concat(value.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries)
		                      .Select(word => char.ToUpperInvariant(word[0]) + word[1..]));
}
