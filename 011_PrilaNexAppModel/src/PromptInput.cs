using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// The key identifies which prompt the value answers.
    /// </summary>
    public class PromptInput
    {
        public long? ActivityRunId { get; set; } // This is required for promt inputs for the activity runs, not required in case of finance report running in desktop.

        public string Key { get; set; }
        public string Value { get; set; }
    }
}
