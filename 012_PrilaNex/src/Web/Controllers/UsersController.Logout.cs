using System;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.Identity;

namespace PrilaNex.Web.Controllers
{
    public partial class UsersController
    {
        /// <summary>
        /// Ends the caller's login session when the request carries its token; the add-in drops
        /// its token before calling, so for it there is nothing to end.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("~/api/logout")]
        public async Task Logout()
        {
            var auth = Request.Headers.Authorization;
            if (GetUserId() != 0 && auth != null && "Bearer".Equals(auth.Scheme, StringComparison.OrdinalIgnoreCase))
                await db.LogoutLoginTokenAsync(auth.Parameter, DateTime.UtcNow.ToOADate(), "Logout");
        }
    }
}
