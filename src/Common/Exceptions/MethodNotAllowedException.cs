/*
 * An exception that HttpStatusExceptionFilter turns into a 405 response, with the code fixed by
 * its constructor.
 */
using JetBrains.Annotations;
using Microsoft.AspNetCore.Http;

namespace Aldavo.Environment.Common.Exceptions;

/// <summary>
/// Answered with 405.
/// </summary>
[PublicAPI]
public class MethodNotAllowedException : HttpStatusException
{
	public MethodNotAllowedException() : base(StatusCodes.Status405MethodNotAllowed) { }
}
