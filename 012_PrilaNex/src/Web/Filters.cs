/*
 * Hooks into Web API error handling and authorization. Unhandled exceptions are logged at Error
 * severity with the request method and URI. Failures under the /api path become a bare 400
 * response, while other paths get the default handling. Authenticated callers whose token scope
 * lacks "full" are refused unless the action or controller opts in with
 * AllowLimitedAuthScopeAttribute.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Filters;
using Microsoft.Owin;
using System.Linq;
using System.Net.Http.Headers;
using System.Web.Http;
using PrilaNex.Database;
using PrilaNex.AppModel;
using PrilaNex.net;
using Newtonsoft.Json;

namespace PrilaNex.Web
{
    public class SKExceptionLogger : ExceptionLogger
    {
        public override void Log(ExceptionLoggerContext context)
        {
            Logger.LogException(LogSeverity.Error, context.ExceptionContext.Exception, $"Error handling {context.Request.Method} request for {context.Request.RequestUri}");
        }
    }

    public class SKExceptionHandler : ExceptionHandler
    {
        public override void Handle(ExceptionHandlerContext context)
        {
            var owinContext = context.Request.GetOwinContext();

            // StartsWithSegments matches on whole segments, so "/api" and "/api/users" are treated
            // as API paths but "/apix" is not.
            if (owinContext.Request.Path.StartsWithSegments(new PathString("/api")))
            {
                context.Result = new System.Web.Http.Results.BadRequestResult(context.Request);
            }

            else
                base.Handle(context);
        }
    }

    public class LimitedAuthScopeFilter : IAuthorizationFilter
    {
        /// <summary>
        /// Lets the filter be registered more than once, for example both globally and on a
        /// controller.
        /// </summary>
        public bool AllowMultiple => true;

        public Task<HttpResponseMessage> ExecuteAuthorizationFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            var principal = actionContext.RequestContext.Principal as System.Security.Claims.ClaimsPrincipal;
            // Anonymous requests are passed on unchanged, leaving authentication itself to other
            // filters or attributes.
            if (principal?.Identity == null || !principal.Identity.IsAuthenticated)
            {
                return continuation();
            }

            var scopeClaim = principal.FindFirst("scope");
            // A claim such as "openid full" splits into ["openid", "full"] and passes; a missing
            // claim gives an empty array and counts as limited.
            var scopes = (scopeClaim?.Value ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (!scopes.Contains("full"))
            {
                // The opt-in attribute may sit on either the action or its controller, and either
                // one is enough to admit a limited token.
                if (!actionContext.ActionDescriptor.GetCustomAttributes<AllowLimitedAuthScopeAttribute>().Any()
                    && !actionContext.ActionDescriptor.ControllerDescriptor.GetCustomAttributes<AllowLimitedAuthScopeAttribute>().Any())
                {
                    return Task.FromResult(actionContext.Request.CreateErrorResponse(System.Net.HttpStatusCode.Forbidden, "Tokens with a limited scope cannot access this resource."));
                }
            }

            return continuation();
        }
    }
}
