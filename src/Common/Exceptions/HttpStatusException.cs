using System;
using JetBrains.Annotations;

namespace Aldavo.Environment.Common.Exceptions;

/// <summary>
/// Base of the exceptions that end a request with an HTTP status code; HttpStatusExceptionFilter
/// writes that code as the response.
/// </summary>
[PublicAPI]
public abstract class HttpStatusException : Exception
{
	protected HttpStatusException(int statusCode) => StatusCode = statusCode;

	public int StatusCode { get; }
}
