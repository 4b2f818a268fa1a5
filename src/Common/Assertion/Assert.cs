using System;
using JetBrains.Annotations;

namespace Aldavo.Environment.Common.Assertion;

/// <summary>
/// Guards that end the current operation by throwing a new TException when a condition fails.
/// </summary>
[PublicAPI]
public static class Assert
{
	public static void OrThrow<TException>(bool condition) where TException : Exception, new()
	{
		if (!condition) throw new TException();
	}

	public static void IsNotNull<TException>(object? value) where TException : Exception, new()
		=> OrThrow<TException>(value is not null);
}
