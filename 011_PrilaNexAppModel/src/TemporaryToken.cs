/*
 * A token string issued for a user and tied to a session's unique id, with its creation time and a
 * type label.
 */
using System;

namespace PrilaNex.AppModel
{
    public class TemporaryToken
    {
        public string Token { get; set; }

        public double Created { get; set; }
        public long UserId { get; set; }
        public Guid SessionUniqueId { get; set; }
        public string Type { get; set; } // 'admin-preview', email
    }
}
