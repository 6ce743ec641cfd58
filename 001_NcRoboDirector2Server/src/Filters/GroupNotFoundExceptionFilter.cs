/*
 * Turns a GroupDoesNotExistException into a 404 response whose message names the missing group ID.
 * The object initializer runs after the ExceptionResponse constructor, so this message replaces
 * any the constructor set. Other exceptions pass through unchanged.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Filters
{
  public class GroupNotFoundExceptionFilter : ExceptionFilterAttribute
  {
    public override async Task OnExceptionAsync(ExceptionContext context)
    {
      if (context.Exception is GroupDoesNotExistException)
      {
        var exception = context.Exception as GroupDoesNotExistException;
        context.Result = new NotFoundObjectResult(new ExceptionResponse(exception)
        {
          Message = $"Group with ID={exception.GroupID} does not exist!"
        });
      }

      await base.OnExceptionAsync(context);
    }
  }
}
