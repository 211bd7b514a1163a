/*
 * Base class for controllers that need the database: subclasses share the injected context and can
 * fetch a user's active role names.
 */
using Microsoft.AspNet.Identity;
using PrilaNex.AppModel;
using PrilaNex.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PrilaNex.net;
using System.Web.Http;
using System.Web.Http.Hosting;

namespace PrilaNex.Web
{
    public class DbController : ControllerBase
    {
        protected internal readonly DbContext db;

        public DbController(DbContext db)
        {
            this.db = db;
        }

        [NonAction]
        public async Task<HashSet<string>> GetActiveRoles(long userId)
        {
            // Inactive roles are filtered out, and the set collapses duplicate names.
            return new HashSet<string>((await db.GetRolesOfUserByIdAsync(userId)).Where(r => r.IsActive).Select(r => r.Name));
        }
    }

}
