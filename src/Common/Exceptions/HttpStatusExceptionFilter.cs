using JetBrains.Annotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Aldavo.Environment.Common.Exceptions;

/// <summary>
/// MVC exception filter that answers an <see cref="HttpStatusException"/> with its status code;
/// any other exception is left to the host, which answers 500. Register it with
/// <c>AddControllers(options => options.Filters.Add&lt;HttpStatusExceptionFilter&gt;())</c>.
/// </summary>
[PublicAPI]
public class HttpStatusExceptionFilter : IExceptionFilter
{
	public void OnException(ExceptionContext context)
	{
		if (context.Exception is not HttpStatusException exception) return;

		context.Result           = new StatusCodeResult(exception.StatusCode);
		context.ExceptionHandled = true;
	}
}
