/*
 * A chat thread row merged with fields from its scope. One object carries the thread's title,
 * creation and modification times, last message id and closed flag, together with the scope's
 * path, optional type and info.
 */
using System;

namespace PrilaNex.AppModel
{
    public class ChatThread
    {
        // Tables ChatThreads

            public long ScopeId { get; set; }

            public long Id { get; set; }

            public string Title { get; set; }

            public DateTime Created { get; set; }

            public DateTime Modified { get; set; }
            public long LastMsgId { get; set; }
            public bool Closed { get; set; }


        // Table ChatScopes

            public string UniquePath { get; set; }

            public ChatScopeType? Type { get; set; }

            public string Info { get; set; }
    }
}
