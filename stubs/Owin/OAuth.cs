// Stand-in for Microsoft.Owin.Security.OAuth and Microsoft.Owin.Security.Provider: the OAuth 2
// authorization server's token endpoint (password grant), its provider callbacks and context
// classes, and bearer-token authentication of later requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security.Provider
{
    public abstract class BaseContext
    {
        protected BaseContext(IOwinContext context)
        {
            OwinContext = context;
        }

        public IOwinContext OwinContext { get; }
        public IOwinRequest Request => OwinContext.Request;
        public IOwinResponse Response => OwinContext.Response;
    }

    public abstract class BaseContext<TOptions> : BaseContext
    {
        protected BaseContext(IOwinContext context, TOptions options) : base(context)
        {
            Options = options;
        }

        public TOptions Options { get; }
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    using Microsoft.Owin.Security.Provider;

    public class OAuthAuthorizationServerOptions
    {
        public string AuthenticationType { get; set; } = "Bearer";
        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);
        public bool AllowInsecureHttp { get; set; }
        public OAuthAuthorizationServerProvider Provider { get; set; }
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    public abstract class BaseValidatingContext<TOptions> : BaseContext<TOptions>
    {
        protected BaseValidatingContext(IOwinContext context, TOptions options) : base(context, options) { }

        public bool IsValidated { get; private set; }
        public bool HasError { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        public virtual bool Validated()
        {
            IsValidated = true;
            HasError = false;
            return true;
        }

        public virtual void Rejected()
        {
            IsValidated = false;
            HasError = false;
        }

        public void SetError(string error, string errorDescription)
        {
            Error = error;
            ErrorDescription = errorDescription;
            Rejected();
            HasError = true;
        }
    }

    public abstract class BaseValidatingTicketContext<TOptions> : BaseValidatingContext<TOptions>
    {
        protected BaseValidatingTicketContext(IOwinContext context, TOptions options, AuthenticationTicket ticket) : base(context, options)
        {
            Ticket = ticket;
        }

        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }

        public bool Validated(ClaimsIdentity identity)
        {
            return Validated(new AuthenticationTicket(identity, Ticket?.Properties ?? new AuthenticationProperties()));
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext<OAuthAuthorizationServerOptions>
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options)
            : base(context, options) { }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options,
            string clientId, string userName, string password, IList<string> scope)
            : base(context, options, null)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
            Scope = scope;
        }

        public string ClientId { get; }
        public string UserName { get; }
        public string Password { get; }
        public IList<string> Scope { get; }
    }

    public class OAuthTokenEndpointContext : BaseContext<OAuthAuthorizationServerOptions>
    {
        public OAuthTokenEndpointContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket)
            : base(context, options)
        {
            Identity = ticket.Identity;
            Properties = ticket.Properties;
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
        public IDictionary<string, object> AdditionalResponseParameters { get; } = new Dictionary<string, object>(StringComparer.Ordinal);
    }

    public class OAuthTokenEndpointResponseContext : BaseContext<OAuthAuthorizationServerOptions>
    {
        public OAuthTokenEndpointResponseContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket,
            string accessToken, IDictionary<string, object> additionalResponseParameters)
            : base(context, options)
        {
            Identity = ticket.Identity;
            Properties = ticket.Properties;
            AccessToken = accessToken;
            AdditionalResponseParameters = additionalResponseParameters;
            TokenIssued = Identity != null;
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
        public string AccessToken { get; }
        public IDictionary<string, object> AdditionalResponseParameters { get; }
        public bool TokenIssued { get; }
    }

    /// <summary>The server's callbacks; each does nothing unless overridden.</summary>
    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context) => Task.CompletedTask;
        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context) => Task.CompletedTask;
        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context) => Task.CompletedTask;
        public virtual Task TokenEndpointResponse(OAuthTokenEndpointResponseContext context) => Task.CompletedTask;
    }

    /// <summary>Answers POSTs to the token endpoint.</summary>
    class OAuthAuthorizationServerHandler
    {
        readonly OAuthAuthorizationServerOptions options;

        public OAuthAuthorizationServerHandler(OAuthAuthorizationServerOptions options)
        {
            this.options = options;
        }

        public async Task InvokeAsync(IOwinContext ctx, Func<Task> next)
        {
            if (!options.TokenEndpointPath.HasValue || ctx.Request.Path != options.TokenEndpointPath
                || (!options.AllowInsecureHttp && !ctx.Request.IsSecure))
            {
                await next();
                return;
            }
            if (!string.Equals(ctx.Request.Method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                await WriteErrorAsync(ctx, "invalid_request", null);
                return;
            }
            var form = await ctx.Request.ReadFormAsync();
            var provider = options.Provider;

            var clientContext = new OAuthValidateClientAuthenticationContext(ctx, options);
            await provider.ValidateClientAuthentication(clientContext);
            if (!clientContext.IsValidated)
            {
                await WriteErrorAsync(ctx, clientContext.HasError ? clientContext.Error : "invalid_client", clientContext.ErrorDescription);
                return;
            }

            AuthenticationTicket ticket;
            var grantType = form.Get("grant_type");
            if (grantType == "password")
            {
                var scope = (form.Get("scope") ?? "").Split(' ');
                var grant = new OAuthGrantResourceOwnerCredentialsContext(ctx, options, form.Get("client_id"), form.Get("username"), form.Get("password"), scope);
                await provider.GrantResourceOwnerCredentials(grant);
                if (!grant.IsValidated || grant.Ticket == null)
                {
                    await WriteErrorAsync(ctx, grant.HasError ? grant.Error : "invalid_grant", grant.ErrorDescription);
                    return;
                }
                ticket = grant.Ticket;
            }
            else
            {
                await WriteErrorAsync(ctx, "unsupported_grant_type", null);
                return;
            }

            // Whole seconds, as the ticket keeps its times.
            var now = DateTimeOffset.UtcNow;
            var issued = new DateTimeOffset(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
            ticket.Properties.IssuedUtc = issued;
            ticket.Properties.ExpiresUtc = issued.Add(options.AccessTokenExpireTimeSpan);

            var endpoint = new OAuthTokenEndpointContext(ctx, options, ticket);
            await provider.TokenEndpoint(endpoint);
            ticket = new AuthenticationTicket(endpoint.Identity, endpoint.Properties);
            var accessToken = options.AccessTokenFormat.Protect(ticket);

            var responseContext = new OAuthTokenEndpointResponseContext(ctx, options, ticket, accessToken, endpoint.AdditionalResponseParameters);
            await provider.TokenEndpointResponse(responseContext);

            var body = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["access_token"] = accessToken,
                ["token_type"] = "bearer",
            };
            if (ticket.Properties.ExpiresUtc.HasValue)
                body["expires_in"] = (long)(ticket.Properties.ExpiresUtc.Value - issued).TotalSeconds;
            foreach (var p in responseContext.AdditionalResponseParameters)
                body[p.Key] = p.Value;
            await WriteJsonAsync(ctx, 200, body);
        }

        static Task WriteErrorAsync(IOwinContext ctx, string error, string description)
        {
            var body = new Dictionary<string, object> { ["error"] = error };
            if (!string.IsNullOrEmpty(description))
                body["error_description"] = description;
            return WriteJsonAsync(ctx, 400, body);
        }

        static Task WriteJsonAsync(IOwinContext ctx, int status, object body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json;charset=UTF-8";
            ctx.Response.Headers.Set("Cache-Control", "no-cache");
            ctx.Response.Headers.Set("Pragma", "no-cache");
            ctx.Response.Headers.Set("Expires", "-1");
            return ctx.Response.WriteAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));
        }
    }

    public class OAuthRequestTokenContext : BaseContext
    {
        public OAuthRequestTokenContext(IOwinContext context, string token) : base(context)
        {
            Token = token;
        }

        public string Token { get; set; }
    }

    public interface IOAuthBearerAuthenticationProvider
    {
        Task RequestToken(OAuthRequestTokenContext context);
    }

    public class OAuthBearerAuthenticationProvider : IOAuthBearerAuthenticationProvider
    {
        public Func<OAuthRequestTokenContext, Task> OnRequestToken { get; set; } = c => Task.CompletedTask;

        public virtual Task RequestToken(OAuthRequestTokenContext context) => OnRequestToken(context);
    }

    public class OAuthBearerAuthenticationOptions
    {
        public IOAuthBearerAuthenticationProvider Provider { get; set; }
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    /// <summary>Sets Request.User from a valid, unexpired bearer token.</summary>
    class OAuthBearerAuthenticationHandler
    {
        readonly OAuthBearerAuthenticationOptions options;

        public OAuthBearerAuthenticationHandler(OAuthBearerAuthenticationOptions options)
        {
            this.options = options;
        }

        public async Task InvokeAsync(IOwinContext ctx, Func<Task> next)
        {
            string token = null;
            var header = ctx.Request.Headers.Get("Authorization");
            if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                token = header.Substring("Bearer ".Length).Trim();
            var requestToken = new OAuthRequestTokenContext(ctx, token);
            await options.Provider.RequestToken(requestToken);
            token = requestToken.Token;
            if (!string.IsNullOrEmpty(token))
            {
                var ticket = options.AccessTokenFormat.Unprotect(token);
                if (ticket?.Identity != null && (!ticket.Properties.ExpiresUtc.HasValue || ticket.Properties.ExpiresUtc.Value > DateTimeOffset.UtcNow))
                    ctx.Request.User = new ClaimsPrincipal(ticket.Identity);
            }
            await next();
        }
    }
}

namespace Owin
{
    public static class OAuthAppBuilderExtensions
    {
        static readonly string[] AccessTokenPurposes = { "Microsoft.Owin.Security.OAuth", "Access_Token", "v1" };

        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            if (options.AccessTokenFormat == null)
                options.AccessTokenFormat = new TicketDataFormat(app.CreateDataProtector(AccessTokenPurposes));
            if (options.Provider == null)
                options.Provider = new OAuthAuthorizationServerProvider();
            var handler = new OAuthAuthorizationServerHandler(options);
            return app.Use(handler.InvokeAsync);
        }

        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            if (options.AccessTokenFormat == null)
                options.AccessTokenFormat = new TicketDataFormat(app.CreateDataProtector(AccessTokenPurposes));
            if (options.Provider == null)
                options.Provider = new OAuthBearerAuthenticationProvider();
            var handler = new OAuthBearerAuthenticationHandler(options);
            return app.Use(handler.InvokeAsync);
        }
    }
}
