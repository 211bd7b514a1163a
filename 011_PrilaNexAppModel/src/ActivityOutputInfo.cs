/*
 * Output parameter descriptor adding preformatting and immediate-calculation flags.
 */
namespace PrilaNex.AppModel
{
    public class ActivityOutputInfo : ActivityParameterInfo
    {
        public bool? Preformatted { get; set; }
        public bool CalculateImmediately { get; set; }
    }
}
