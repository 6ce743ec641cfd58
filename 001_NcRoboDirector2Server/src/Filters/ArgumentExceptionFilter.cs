/*
 * Turns any ArgumentException, subclasses included, into a 400 response carrying an
 * ExceptionResponse. Setting the result marks the exception handled; any other exception is left
 * untouched.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Filters
{
  public class ArgumentExceptionFilter : ExceptionFilterAttribute
  {
    public override async Task OnExceptionAsync(ExceptionContext context)
    {
      if (context.Exception is ArgumentException)
      {
        var exception = context.Exception as ArgumentException;
        context.Result = new BadRequestObjectResult(new ExceptionResponse(exception));
      }

      await base.OnExceptionAsync(context);
    }
  }
}
