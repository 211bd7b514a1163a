using System;
using System.Threading;

namespace PrilaNex.net
{
    /// <summary>
    /// A running operation shown by LongOperationWindow.Show: Token is cancelled by the window's
    /// Cancel button; disposing ends the operation and closes the window.
    /// </summary>
    public interface ILongOperation : IDisposable
    {
        CancellationToken Token { get; }
    }
}
