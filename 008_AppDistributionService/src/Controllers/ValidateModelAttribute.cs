/*
 * Action filter that stops an action before it runs when model binding or validation failed, and
 * returns 400 with the model state errors.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace AppDistributionService.Controllers
{
    public class ValidateModelAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (!context.ModelState.IsValid)
            {
                // Setting Result short-circuits the pipeline, so the action method is not
                // executed.
                context.Result = new BadRequestObjectResult(context.ModelState);
            }
        }
    }
}
