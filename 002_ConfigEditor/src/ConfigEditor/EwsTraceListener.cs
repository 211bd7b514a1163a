using System.Text;
using Microsoft.Exchange.WebServices.Data;

namespace ConfigEditor
{
    /// <summary>
    /// Collects the EWS request and response trace of a connection test, for the log the user may
    /// save after a failure.
    /// </summary>
    public class EwsTraceListener : ITraceListener
    {
        private readonly StringBuilder log = new StringBuilder();

        public void Trace(string traceType, string traceMessage)
        {
            log.AppendLine(traceType);
            log.AppendLine(traceMessage);
        }

        public string TraceLog => log.ToString();
    }
}
