/*
 * Maps a source to a target, with per-element read-only flags.
 */
namespace PrilaNex.AppModel
{
    public class ActivityLinkParameterMapping
    {
        public string source { get; set; }
        public string target { get; set; }
        public bool[] ReadOnly { get; set; }
    }
}
