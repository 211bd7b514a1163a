/*
 * Checks document access for one user and source by handing the check to a callback supplied at
 * construction; the helper itself holds no access rules.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using System;
using System.DirectoryServices.AccountManagement;
using System.Dynamic;
using System.Threading.Tasks;

namespace PrilaNex.AppModel
{
    public class DocHelper
    {
        private readonly long _userId;
        private readonly string _sourceName;
        private readonly Func<long, bool, string, string, string, Task<DocumentLink>> _accessCheckFunc;
        private readonly bool _isInternetAccess;
        public bool? badRequest;
        public DocHelper(long userId, string sourceName, bool isInternetAccess, Func<long, bool, string, string, string, Task<DocumentLink>> accessCheckFunc)
        {
            _userId = userId;
            _sourceName = sourceName;
            _accessCheckFunc = accessCheckFunc;
            _isInternetAccess = isInternetAccess; // Generally for enterprise version it won't matter, is there for generic
        }

        /// <summary>
        /// Returns true only when the callback gives a non-null link whose DefinedAccess_ equals
        /// false; a null link or any other value counts as not denied. The callback takes its
        /// arguments as user id, internet-access flag, right name, source name, path, which differs
        /// from this method's path-then-right order.
        /// </summary>
        public async Task<bool> AccessDeniedCheck(string path, string rightName)
        {
            DocumentLink actions = await _accessCheckFunc(_userId, _isInternetAccess, rightName, _sourceName, path);
            if (actions != null && actions.DefinedAccess_ == false)
            { // Access Denied
                return true;
            }
            return false;
        }
    }
}
