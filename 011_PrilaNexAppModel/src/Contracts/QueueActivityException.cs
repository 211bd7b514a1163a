// Thrown when a run cannot be queued (caught by 001 ActivityRunner.cs QueueSingleActivity, which maps
// Code 1 to status 97012 "Activity version was changed before it could be queued" and Code 2 to
// 97011 "Simultaneous runs are not allowed for activity").
using System;

namespace PrilaNex.Contracts
{
    public class QueueActivityException : Exception
    {
        public QueueActivityException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
