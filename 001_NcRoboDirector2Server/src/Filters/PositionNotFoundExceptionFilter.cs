/*
 * Turns a PositionDoesNotExistException into a 404 response whose message names the missing
 * position ID. The initializer runs after the ExceptionResponse constructor, so this message
 * overrides any it set. Other exceptions pass through unchanged.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Filters
{
  public class PositionNotFoundExceptionFilter : ExceptionFilterAttribute
  {
    public override async Task OnExceptionAsync(ExceptionContext context)
    {
      if (context.Exception is PositionDoesNotExistException)
      {
        var exception = context.Exception as PositionDoesNotExistException;
        context.Result = new NotFoundObjectResult(new ExceptionResponse(exception)
        {
          Message = $"Position with ID={exception.PositionID} does not exist!"
        });
      }

      await base.OnExceptionAsync(context);
    }
  }
}
