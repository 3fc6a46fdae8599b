using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Answers a refused operation with 403 and something missing with 404, with the message.
/// </summary>
public class ExceptionStatusFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? status = context.Exception switch
        {
            UnauthorizedAccessException => 403,
            NotFoundException => 404,
            _ => null
        };
        if (status == null)
            return;
        context.Result = new ObjectResult(new { error = context.Exception.Message }) { StatusCode = status };
        context.ExceptionHandled = true;
    }
}
