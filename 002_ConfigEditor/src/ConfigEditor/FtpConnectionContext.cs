/*
 * Backs the FTP/SFTP connection dialog. The entry's stored value is parsed once into an
 * FtpConnectionInfo, and each bound property reads and writes that object. Accept serializes it
 * back into the ConfigKeyValuePair, which marks the file as changed, while Cancel only closes the
 * window. Test builds a throwaway client from the current fields, using FluentFTP for ftp and
 * SSH.NET for sftp, and reports success or a single error string. Both test paths check the server
 * against a stored fingerprint, and the SFTP path records the host key fingerprint when none is
 * set, so a first test fills it in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrilaNex.net;
using PrilaNex.AppModel;
using System.Windows;
using FluentFTP;
using PrilaNex.Utils;
using System.Text.RegularExpressions;
using FluentFTP.Proxy.AsyncProxy;
using FluentFTP.Client.BaseClient;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ConfigEditor
{
    public class FtpConnectionContext : PropertyChangedNotifier
    {
        private FtpConnection parent;
        private ConfigKeyValuePair entry;
        /// <summary>
        /// Working copy edited by the dialog; nothing reaches the config entry until Accept.
        /// </summary>
        private FtpConnectionInfo info;

        public FtpConnectionContext(ConfigKeyValuePair entry, string folderPath, FtpConnection parent)
        {
            this.entry = entry;
            this.parent = parent;

            // folderPath is the config file's directory and is passed through to Parse.
            info = FtpConnectionInfo.Parse(entry.Value, folderPath);

            TestCommand = new DelegateCommand(OnTest);
            AcceptCommand = new DelegateCommand(OnAccept);
            CancelCommand = new DelegateCommand(OnCancel);
        }

        #region FTP vs SFTP
        /// <summary>
        /// Protocol comparison ignores case, so "FTP" and "ftp" both match.
        /// </summary>
        public bool IsFTP
        {
            get { return StringUtils.EqualsI(info.Protocol, "ftp"); }
            set
            {
                if (this.IsFTP == value)
                    return;
                // Only setting true changes the protocol. ProxyTypes is re-raised because the
                // offered proxy list depends on the protocol.
                if (value)
                    info.Protocol = "ftp";
                RaisePropertyChanged("IsFTP");
                RaisePropertyChanged("IsSFTP");
                RaisePropertyChanged("ProxyTypes");
            }
        }
        public bool IsSFTP
        {
            get { return StringUtils.EqualsI(info.Protocol, "sftp"); }
            set
            {
                if (this.IsSFTP == value)
                    return;
                if (value)
                    info.Protocol = "sftp";
                RaisePropertyChanged("IsFTP");
                RaisePropertyChanged("IsSFTP");
                RaisePropertyChanged("ProxyTypes");
            }
        }
        #endregion

        #region Credentials

        /// <summary>
        /// Getters turn null fields into empty strings, so bindings and the IsNullOrEmpty checks in
        /// the tests always receive a string.
        /// </summary>
        public string Host
        {
            get { return info.Host ?? ""; }
            set { info.Host = value; RaisePropertyChanged("Host"); }
        }
        public string Port
        {
            get { return info.Port ?? ""; }
            set { info.Port = value; RaisePropertyChanged("Port"); }
        }
        public string Username
        {
            get { return info.Username ?? ""; }
            set { info.Username = value; RaisePropertyChanged("Username"); }
        }
        public string Password
        {
            get { return info.Password ?? ""; }
            set { info.Password = value; RaisePropertyChanged("Password"); }
        }

        public string PrivateKeyPath
        {
            get { return info.PrivateKeyPath ?? ""; }
            set { info.PrivateKeyPath = value; RaisePropertyChanged("PrivateKeyPath"); }
        }
        public string PrivateKeyPassphrase
        {
            get { return info.PrivateKeyPassphrase ?? ""; }
            set { info.PrivateKeyPassphrase = value; RaisePropertyChanged("PrivateKeyPassphrase"); }
        }

        /// <summary>
        /// Shown as hex. Input is uppercased and stripped of everything except 0-9 and A-F before
        /// parsing, so "ab:cd 12" becomes "ABCD12".
        /// </summary>
        public string Fingerprint
        {
            get { return Utilities.ToHexString(info.Fingerprint); }
            set
            {
                string simple = value.ToUpperInvariant();
                simple = Regex.Replace(simple, "[^0-9A-F]", "");
                info.Fingerprint = Utilities.ParseHexString(simple);
                RaisePropertyChanged("Fingerprint");
            }
        }

        #endregion

        #region Proxy

        /// <summary>
        /// Nullable for binding, but the getter turns an unset value into false.
        /// </summary>
        public bool? UseProxy
        {
            get { return info.UseProxy ?? false; }
            set
            {
                this.info.UseProxy = value;
                RaisePropertyChanged("UseProxy");
                RaisePropertyChanged("ProxyTypes");
            }
        }
        public string ProxyType
        {
            get { return info.ProxyType ?? ""; }
            set { info.ProxyType = value; RaisePropertyChanged("ProxyType"); }
        }

        /// <summary>
        /// Proxy kinds offered for each protocol. The tests match these strings case-insensitively.
        /// </summary>
        private static List<string> _ProxyTypesSFTP = new List<string>() { "HTTP", "Socks4", "Socks5" };
        private static List<string> _ProxyTypesFTP = new List<string>() { "HTTP", "UserAtHost", "BlueCoat" };
        public List<string> ProxyTypes
        {
            get
            {
                // Returning null hides the choice list when no proxy is used.
                if (!UseProxy.GetValueOrDefault()) return null;
                if (IsSFTP) return _ProxyTypesSFTP;
                return _ProxyTypesFTP;
            }
        }

        public string ProxyHost
        {
            get { return info.ProxyHost ?? ""; }
            set { info.ProxyHost = value; RaisePropertyChanged("ProxyHost"); }
        }
        public string ProxyPort
        {
            get { return info.ProxyPort ?? ""; }
            set { info.ProxyPort = value; RaisePropertyChanged("ProxyPort"); }
        }
        public string ProxyUsername
        {
            get { return info.ProxyUsername ?? ""; }
            set { info.ProxyUsername = value; RaisePropertyChanged("ProxyUsername"); }
        }
        public string ProxyPassword
        {
            get { return info.ProxyPassword ?? ""; }
            set { info.ProxyPassword = value; RaisePropertyChanged("ProxyPassword"); }
        }
        #endregion

        #region Delegate Methods

        


        #region TEST
        public DelegateCommand TestCommand { get; private set; }
        /// <summary>
        /// Runs the protocol-specific test while a progress window is shown, and reports the result
        /// only after that window is disposed.
        /// </summary>
        private void OnTest(DelegateCommand command)
        {
            string errorMessage = null;
            using (LongOperationWindow.Show("Testing connectivity", false, this.parent))
            {
                if (IsFTP)
                {
                    errorMessage = TestFTP();
                }
                else if (IsSFTP)
                {
                    errorMessage = TestSFTP();
                }
            }
            if (string.IsNullOrEmpty(errorMessage))
            {
                MessageBox.Show("Connection opened successfully", "Success...", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            ShowError(errorMessage);
        }

        /// <summary>
        /// For example, prefix "FTP connection failed" with a TimeoutException gives "FTP
        /// connection failed. System.TimeoutException: " followed by the exception message.
        /// </summary>
        private string ErrorMessage(string prefix, Exception ex)
        {
            return prefix + ". " + ex.GetType().ToString() + ": " + ex.Message;
        }

        /// <summary>
        /// Returns null when the connection succeeds, otherwise an error message.
        /// </summary>
        private string TestFTP()
        {
            AsyncFtpClient client;

            if(UseProxy.GetValueOrDefault())
            {
                // The proxy host is taken directly from info. The proxy port must parse as an
                // integer or the test stops with a message.
                FtpProxyProfile profile = new FtpProxyProfile() { ProxyHost = this.info.ProxyHost };
                if(!int.TryParse(this.ProxyPort, out int proxyPort))
                {
                    return "Proxy port is not valid";
                }
                profile.ProxyPort = proxyPort;
                // Anonymous is allowed on some proxies
                if (!string.IsNullOrEmpty(this.ProxyUsername))
                {
                    profile.ProxyCredentials = new System.Net.NetworkCredential(this.ProxyUsername, this.ProxyPassword);
                }
                // ProxyType selects the FluentFTP proxy client subclass. An empty or unlisted type
                // ends the test with a message.
                switch (this.ProxyType.ToLowerInvariant())
                {
                    case "http":
                        client = new AsyncFtpClientHttp11Proxy(profile);
                        break;
                    case "userathost":
                        client = new AsyncFtpClientUserAtHostProxy(profile);
                        break;
                    case "bluecoat":
                        client = new AsyncFtpClientBlueCoatProxy(profile);
                        break;
                    default:
                        return "Unknown proxy type";
                }
            }
            else
            {
                client = new AsyncFtpClient();
            }

            client.Host = this.Host;
            // An unparsable port leaves the client's own default port in place.
            if (int.TryParse(this.Port, out int port))
            {
                client.Port = port;
            }
            // Credentials are set only when a username is given; otherwise the client keeps its
            // defaults.
            if (!string.IsNullOrEmpty(this.Username))
            {
                client.Credentials = new System.Net.NetworkCredential(this.Username, this.Password);
            }

            // configure SSL if needed
            if (Enum.TryParse(info.Ssl, true, out FtpEncryptionMode mode))
            {
                // info.Ssl is parsed case-insensitively as an FtpEncryptionMode name. Empty or
                // unknown text leaves the client's default mode.
                client.Config.EncryptionMode = mode;
            }
            // With a stored fingerprint, the certificate is accepted only when its hash matches
            // byte for byte.
            if (info.Fingerprint != null)
            {
                client.ValidateCertificate += new FtpSslValidation(delegate (BaseFtpClient control, FtpSslValidationEventArgs e)
                {
                    // compare the hash, the client can do whatever it wants with the accept
                    e.Accept = e.Certificate.GetCertHash().SequenceEqual(info.Fingerprint);
                });
            }

            try
            {
                // Connect is asynchronous. Running it on a pool thread and blocking here keeps the
                // call synchronous without resuming on the UI thread's context.
                System.Threading.Tasks.Task.Run(() => client.Connect()).GetAwaiter().GetResult();
                return null;
            }
            catch (Exception ex)
            {
                return ErrorMessage("FTP connection failed", ex);
            }
            finally
            {
                // The client is disposed whether or not the connection succeeded.
                client.Dispose();
            }
        }
        /// <summary>
        /// Builds SSH.NET authentication methods and connection info, then connects once. Returns
        /// null on success, or an error string.
        /// </summary>
        private string TestSFTP()
        {
            List< AuthenticationMethod> authenticationMethods = new List<AuthenticationMethod>();

            // priority is given to Password authentication
            if(!string.IsNullOrEmpty(this.Password))
            {
                // Any failure while building the method becomes the returned message instead of
                // escaping to the UI.
                try
                {
                    authenticationMethods.Add(new PasswordAuthenticationMethod(Username, Password));
                }
                catch (Exception ex)
                {
                    return ErrorMessage("FTP connection failed", ex);
                }
            }

            // Private key support should work well if the key file didn't require a passphrase, or if it did, but the passphrase
            // it wasn't able to be determined from configuration.
            if (!string.IsNullOrEmpty(this.PrivateKeyPath))
            {
                try
                {
                    PrivateKeyFile file;
                    // The passphrase is passed only when one is set. A key that needs one but has
                    // none fails while loading and lands in the catch.
                    if (string.IsNullOrEmpty(this.PrivateKeyPassphrase))
                    {
                        file = new PrivateKeyFile(this.PrivateKeyPath);
                    }
                    else
                    {
                        file = new PrivateKeyFile(this.PrivateKeyPath, this.PrivateKeyPassphrase);
                    }
                    authenticationMethods.Add(new PrivateKeyAuthenticationMethod(this.Username, file));
                }
                catch(Exception ex)
                {
                    return ErrorMessage("FTP connection failed", ex);
                }
            }

            // Configure Port
            if(!int.TryParse(this.Port, out int port))
            {
                // Falls back to the standard SSH port when Port is empty or not a number.
                port = 22;
            }

            // For proxies there are 3 options that are subsets of another...
            ConnectionInfo connectionInfo;
            // The UseProxy getter never returns null, so this branch runs exactly when no proxy is
            // chosen.
            if (UseProxy == false)
            {
                try
                {
                    connectionInfo = new ConnectionInfo(this.Host, port, this.Username, authenticationMethods.ToArray());
                }
                catch (Exception ex)
                {
                    return ErrorMessage("FTP connection failed", ex);
                }
            }
            else
            {
                Renci.SshNet.ProxyTypes proxyType;
                switch (this.ProxyType.ToLowerInvariant())
                {
                    case "http":
                        proxyType = Renci.SshNet.ProxyTypes.Http;
                        break;
                    case "socks4":
                        proxyType = Renci.SshNet.ProxyTypes.Socks4;
                        break;
                    case "socks5":
                        proxyType = Renci.SshNet.ProxyTypes.Socks5;
                        break;
                    default:
                        // An unlisted type maps to None and the proxied overload is still used.
                        // The FTP path instead stops with a message in this case.
                        proxyType = Renci.SshNet.ProxyTypes.None;
                        break;
                }

                // A bad proxy port stops the test with a message, unlike a bad Port, which falls
                // back to 22.
                if (!int.TryParse(this.ProxyPort, out int proxyPort))
                {
                    return "Proxy Port is not valid";
                }
                try
                {
                    connectionInfo = new ConnectionInfo(this.Host, port, this.Username, 
                        proxyType, this.ProxyHost, proxyPort, this.ProxyUsername, this.ProxyPassword,
                        authenticationMethods.ToArray());
                }
                catch (Exception ex)
                {
                    return ErrorMessage("FTP connection failed", ex);
                }
            }

            using (var client = new SftpClient(connectionInfo))
            {
                // The handler captures or checks the host key during Connect.
                client.HostKeyReceived += this.Client_HostKeyReceived;
                try
                {
                    client.Connect();
                    // Assigning Fingerprint its own hex text raises PropertyChanged, so a
                    // fingerprint captured by the handler appears in the dialog. The setter also
                    // re-parses the text into info.Fingerprint.
                    this.Fingerprint = Utilities.ToHexString(info.Fingerprint); 
                    return null;
                }
                catch (Exception ex)
                {
                    return ErrorMessage("FTP connection failed", ex);
                }
                finally
                {
                    client.Dispose();
                }
            }
        }
        /// <summary>
        /// Fingerprint is the hex text of info.Fingerprint, so the first branch runs only when
        /// nothing is stored. In that branch CanTrust keeps whatever value SSH.NET gave it.
        /// </summary>
        private void Client_HostKeyReceived(object sender, HostKeyEventArgs e)
        {
            if (string.IsNullOrEmpty(this.Fingerprint))
            {
                // store the fingerprint, we'll show in the UI later
                info.Fingerprint = e.FingerPrint;
            }
            else
            {
                // check if the provided fingerprint meets configured expectations
                e.CanTrust = e.FingerPrint.SequenceEqual(info.Fingerprint);
            }
        }


        #endregion


        #region ACCEPT/CANCEL
        public DelegateCommand AcceptCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }

        private void OnAccept(DelegateCommand command)
        {
            // Serializes the edited info back to the entry. The Value setter ignores identical
            // text; otherwise it rebuilds the masked display and sets HasChanges.
            entry.Value = info.ToString();
            parent.Close();
        }

        private void OnCancel(DelegateCommand command)
        {
            // Discards info; the entry keeps its original value.
            parent.Close();
        }
        #endregion

        private void ShowError(string message)
        {
            MessageBox.Show(message, "Error...", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
        #endregion
    }
}
