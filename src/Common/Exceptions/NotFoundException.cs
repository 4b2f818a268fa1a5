/*
 * An exception that HttpStatusExceptionFilter answers with 404, with the code fixed by its
 * constructor.
 */
using JetBrains.Annotations;
using Microsoft.AspNetCore.Http;

namespace Aldavo.Environment.Common.Exceptions;

/// <summary>
/// Answered with 404.
/// </summary>
[PublicAPI]
public class NotFoundException : HttpStatusException
{
	public NotFoundException() : base(StatusCodes.Status404NotFound) { }
}
