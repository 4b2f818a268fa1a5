/*
 * An exception that HttpStatusExceptionFilter answers with 401, with the code fixed by its
 * constructor.
 */
using JetBrains.Annotations;
using Microsoft.AspNetCore.Http;

namespace Aldavo.Environment.Common.Exceptions;

/// <summary>
/// Answered with 401.
/// </summary>
[PublicAPI]
public class UnauthorizedException : HttpStatusException
{
	public UnauthorizedException() : base(StatusCodes.Status401Unauthorized) { }
}
