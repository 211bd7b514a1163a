/*
 * Lists the user ids a bulk operation succeeded on and those it failed on.
 */
using System.Collections.Generic;

namespace PrilaNex.AppModel.Api
{
    public class BulkUserResponse
    {
        public List<long> Successful { get; set; }
        public List<long> Failed { get; set; }
    }
}
