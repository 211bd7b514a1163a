/*
 * Handles an authorized POST to api/renewtoken by handing the OAuth server options, the OWIN
 * context and the caller's name, id and token scope to the configured provider, which produces the
 * renewal response.
 */
using Microsoft.Owin.Security.OAuth;
using PrilaNex.Web.Identity;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using static PrilaNex.Web.Controllers.UsersController;

namespace PrilaNex.Web.Controllers
{
    public class RenewTokenController : ControllerBase
    {
        private OAuthAuthorizationServerOptions options;

        public RenewTokenController(OAuthAuthorizationServerOptions options)
        {
            this.options = options;
        }

        [Authorize]
        [HttpPost]
        [Route("api/renewtoken")]
        public async Task<RenewTokenResponse> Renew()
        {
            // The provider is cast to the application's own provider type, where RenewToken is
            // declared.
            return await (options.Provider as AppOAuthAuthorizationServerProvider).RenewToken(
                options, Request.GetOwinContext(),
                GetUserName(), GetUserId(), GetTokenScope());
        }
    }
}
