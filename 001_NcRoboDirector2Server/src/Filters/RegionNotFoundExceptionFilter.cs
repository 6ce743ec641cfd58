/*
 * Maps a RegionDoesNotExistException, bound by the pattern match, to a 404 response whose message
 * names the missing region ID. The initializer overrides any constructor-set message. Other
 * exceptions are left alone.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using NcRoboDirector2.Core;
using NcRoboDirector2.Server.Models;

namespace NcRoboDirector2.Server.Filters
{
  public class RegionNotFoundExceptionFilter : ExceptionFilterAttribute
  {
    public override async Task OnExceptionAsync(ExceptionContext context)
    {
      if (context.Exception is RegionDoesNotExistException exception)
      {
        context.Result = new NotFoundObjectResult(new ExceptionResponse(exception)
        {
          Message = $"Region with ID={exception.RegionID} does not exist!"
        });
      }

      await base.OnExceptionAsync(context);
    }
  }
}
