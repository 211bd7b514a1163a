/*
 * Describes one frame by its URL, a numeric time, a name and a module name.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel.Api
{
    public class FrameInfo
    {
        public string Url { get; set; }
        public double Time { get; set; }
        public string Name { get; set; }
        public string Module { get; set; }
    }
}
