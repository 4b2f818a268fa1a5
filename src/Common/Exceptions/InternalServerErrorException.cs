/*
 * An exception that HttpStatusExceptionFilter turns into a 500 response, with the code fixed by
 * its constructor.
 */
using JetBrains.Annotations;
using Microsoft.AspNetCore.Http;

namespace Aldavo.Environment.Common.Exceptions;

/// <summary>
/// Answered with 500.
/// </summary>
[PublicAPI]
public class InternalServerErrorException : HttpStatusException
{
	public InternalServerErrorException() : base(StatusCodes.Status500InternalServerError) { }
}
