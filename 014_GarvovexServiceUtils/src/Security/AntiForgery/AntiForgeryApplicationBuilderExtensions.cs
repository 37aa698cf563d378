/*
 * Adds the anti-forgery key check middleware to the request pipeline at the point this is called.
 */
using Microsoft.AspNetCore.Builder;

namespace Garvovex.ServiceUtils.Security.AntiForgery
{
    public static class AntiForgeryApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseAntiForgeryTokens(this IApplicationBuilder app)
        {
            return app.UseMiddleware<ValidateAntiForgeryTokenMiddleware>();
        }
    }
}
