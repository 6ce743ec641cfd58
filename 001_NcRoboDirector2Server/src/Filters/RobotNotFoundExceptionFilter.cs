/*
 * Turns a RobotDoesNotExistException into a 404 response whose message names the missing robot ID.
 * The initializer runs after the ExceptionResponse constructor, so this message replaces any it
 * set. Other exceptions pass through unchanged.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Filters
{
  public class RobotNotFoundExceptionFilter : ExceptionFilterAttribute
  {
    public override async Task OnExceptionAsync(ExceptionContext context)
    {
      if (context.Exception is RobotDoesNotExistException)
      {
        var exception = context.Exception as RobotDoesNotExistException;
        context.Result = new NotFoundObjectResult(new ExceptionResponse(exception)
        {
          Message = $"Robot with ID={exception.RobotID} does not exist!"
        });
      }

      await base.OnExceptionAsync(context);
    }
  }
}
