/*
 * Log record of one security action: who performed it and when, and its type. It also holds the
 * target user, role, right or key column it concerned, along with its session, change reference
 * and address. SecurityActionInput carries only a change reference.
 */
using System;
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class SecurityAction
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; }
        public string UserFullName { get; set; }
        public double Time { get; set; }
        public SecurityActionType Action { get; set; }
        public long? TargetUserId { get; set; }
        public string TargetUserName { get; set; }
        public string TargetUserFullName { get; set; }
        public string TargetRole { get; set; }
        public string RightName { get; set; }
        public string KeyColumnName { get; set; }
        public string KeyColumnValue { get; set; }
        public Guid SessionUniqueId { get; set; }
        public string ChangeRef { get; set; }
        public string Address { get; set; }
    }

    public class SecurityActionInput
    {
        public string ChangeRef { get; set; }
    }
}
