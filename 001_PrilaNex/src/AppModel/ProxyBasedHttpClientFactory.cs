/*
 * Builds proxy objects from an EmailConnectionInfo: a System.Net WebProxy for the HttpClient that
 * MSAL obtains through IMsalHttpClientFactory, and a MailKit HttpProxyClient for mail connections.
 * Both attach credentials only when a user name is set, and use the domain overload only when a
 * domain is also set.
 */
using System;
using System.Net;
using System.Net.Http;
using Microsoft.Identity.Client;
using MailKit.Net.Proxy;

namespace PrilaNex.AppModel
{
    public class ProxyBasedHttpClientFactory : IMsalHttpClientFactory
    {
        private EmailConnectionInfo info;

        public ProxyBasedHttpClientFactory(EmailConnectionInfo info)
        {
            this.info = info;
        }
        public HttpClient GetHttpClient()
        {
            // Each call builds a new handler and HttpClient, each with its own WebProxy made from
            // the stored info.
            return new HttpClient(new HttpClientHandler()
            {
                Proxy = CreateProxy(info)
            });
        }

        public static WebProxy CreateProxy(EmailConnectionInfo info)
        {
            var proxy = new WebProxy(info.WebProxyAddress);

            if (!String.IsNullOrEmpty(info.WebProxyCredentialsUserName))
            {
                if (String.IsNullOrEmpty(info.WebProxyCredentialsDomain))
                    proxy.Credentials = new NetworkCredential(info.WebProxyCredentialsUserName,
                        info.WebProxyCredentialsPassword);
                else
                {
                    proxy.Credentials = new NetworkCredential(info.WebProxyCredentialsUserName,
                        info.WebProxyCredentialsPassword, info.WebProxyCredentialsDomain);
                }
            }

            return proxy;
        }

        public static HttpProxyClient CreateProxyClient(EmailConnectionInfo info)
        {
            // Only the host and port of the address are passed on; a relative or malformed address
            // makes the Uri constructor throw.
            var proxyUri = new Uri(info.WebProxyAddress);
            if (!String.IsNullOrEmpty(info.WebProxyCredentialsUserName))
            {
                if (String.IsNullOrEmpty(info.WebProxyCredentialsDomain))
                    return new HttpProxyClient(proxyUri.Host, proxyUri.Port,
                        new NetworkCredential(info.WebProxyCredentialsUserName,
                            info.WebProxyCredentialsPassword));
                else
                {
                    return new HttpProxyClient(proxyUri.Host, proxyUri.Port,
                        new NetworkCredential(info.WebProxyCredentialsUserName,
                            info.WebProxyCredentialsPassword, info.WebProxyCredentialsDomain));
                }
            }

            return new HttpProxyClient(proxyUri.Host, proxyUri.Port);
        }
    }
}
