/*
 * Exposes the same upload flow as FilesController without authentication. It runs UploadActual and
 * StreamSlowResult on behalf of the database's anonymous user, so the access checks on the target
 * activity apply to that user.
 */
using System.Threading.Tasks;
using System.Net.Http;
using System.Web.Http;
using PrilaNex.Database;
using PrilaNex.AppModel;

namespace PrilaNex.Web.Controllers
{
    [RoutePrefix("api/public/files")]
    [AllowAnonymous]
    public class PublicFilesController : ControllerBase
    {
        private DbContext db;
        private FileNameValidationConfig fileNameValidation;

        public PublicFilesController(DbContext db, FileNameValidationConfig fileNameValidation) : base()
        {
            this.db = db;
            this.fileNameValidation = fileNameValidation;
        }

        [Route("upload")]
        [HttpPost]
        public async Task<HttpResponseMessage> Upload()
        {
            // The anonymous user is fetched on each request, and its id stands in for the
            // caller's.
            var user = await this.db.GetAnonymousUserAsync();
            return FilesController.StreamSlowResult(await FilesController.UploadActual(this, db, Request, user.Id, fileNameValidation), "Items");
        }
    }
}
