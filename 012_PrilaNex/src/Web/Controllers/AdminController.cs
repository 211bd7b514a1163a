/*
 * Handles an authenticated POST to api/admin/renewLicense that replaces the server license. The
 * caller must pass an access check, then the submitted key is decrypted with a temporary key
 * fetched for the current user, parsed and written to the database. The cached
 * ServerLicense.Instance is reloaded only after exactly one row is updated.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.Identity.Owin;
using System.Net.Http;
using AppModel = PrilaNex.AppModel;
using PrilaNex.Web.Identity;
using PrilaNex.AppModel;
using PrilaNex.net;

namespace PrilaNex.Web.Controllers
{
    [RoutePrefix("api/admin")]
    [Authorize]
    public class AdminController : ControllerBase
    {
        Database.DbContext db;
        AppModel.AuthProvidersConfig authProvidersConfig;

        public AdminController(Database.DbContext db, AppModel.AuthProvidersConfig authProvidersConfig)
        {
            this.db = db;
            this.authProvidersConfig = authProvidersConfig;
        }

        [Route("renewLicense")]
        [HttpPost]
        public async Task RenewLicense([FromBody] string newKey)
        {
            var userId = GetUserId();
            // The access check is also told whether the request came over the internet; a failure
            // returns 403 with its message flagged as internal.
            if (!await db.HasAccessAsync(userId, IsInternetRequest, "sk.Admin").ConfigureAwait(false))
            {
                var ex = new ApiException(HttpStatusCode.Forbidden, "Access check to update license failed") { MessageIsInternal = true };
                throw ex;
            }
            // Passes the user name, a cutoff two minutes before now as an OLE date, the remote IP
            // and whether IP validation is configured; the result is the key used to decrypt
            // newKey.
            var tk = await db.DeleteTemporaryKeyForUserAsync(GetUserName(), DateTime.UtcNow.AddMinutes(-2).ToOADate(), RemoteIpAddress, authProvidersConfig.ValidateRequestIP, Logger.LogException).ConfigureAwait(false);
            var newKeyData = UsersController.Decrypt(newKey, tk);
            var parsed = db.FromLicenseString(newKeyData);
            if (parsed?.Company == null)
                throw new ApiException(HttpStatusCode.BadRequest, "Please enter a valid license key.");
            if (await db.RenewLicenseAsync(newKeyData).ConfigureAwait(false) != 1)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "No rows updated in license table") { MessageIsInternal = true };
            }
            // Reloading only after a successful update keeps the in-memory license in step with
            // the stored one.
            ServerLicense.Instance = await db.GetLicenseAsync().ConfigureAwait(false);
        }
    }

}
