/*
 * Holds two client-side switches that turn off input downloads and chat.
 */
namespace PrilaNex.Web
{
    public class ClientFeaturesConfig
    {
        public bool DisableInputDownload { get; set; }

        public bool DisableChat { get; set; }
    }

}
