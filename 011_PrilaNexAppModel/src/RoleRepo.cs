/*
 * Grant data for one right: per-role and per-user grants, with each role grant carrying explicit
 * and overall access values, plus optional internet access values that stay null when absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class RoleGrant
    {
        public string RoleName { get; set; }
        public bool IsActive { get; set; }
        public int ExplicitAccess { get; set; }
        public int OverallAccess { get; set; }
    }

    public class RightGrantInfo
    {
        public Right Right { get; set; }
        public List<RoleGrant> RoleGrants { get; set; }
        public List<UserGrant> UserGrants { get; set; }
        public int? ExplicitInternetAccess { get; set; }
        public int? OverallInternetAccess { get; set; }
    }
}
