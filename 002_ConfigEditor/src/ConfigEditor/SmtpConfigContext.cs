/*
 * Presents the SMTP mail settings section as bindable properties and runs a live connectivity test
 * against the configured server using MailKit. Each setter writes straight into the section and
 * flags unsaved changes on the parent context. A test runs in a fixed order: OnTestOverride clears
 * certificateError and creates the log buffer, then TestSmtpClient connects and, when a user name
 * is set, authenticates, logging the protocol into the buffer and timings into additionalLog.
 * OnTestOverride then reports the result, may open a test-email window with this context, offers
 * to save both logs to one file, and finally disconnects and disposes the client and the buffer.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using System.Net.Security;
using System.Text;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using PrilaNex.AppModel;
using PrilaNex.net;
using PrilaNex.Utils;
using Encoding = System.Text.Encoding;
using NetworkCredential = System.Net.NetworkCredential;
using SmtpClient = MailKit.Net.Smtp.SmtpClient;

namespace ConfigEditor
{
    public class SmtpConfigContext : ConfigContext
    {
        public SmtpSection section;
        /// <summary>
        /// Left connected after TestSmtpClient succeeds and stays public while
        /// SmtpConnectionTestWindow, which receives this context, is shown. It is disconnected and
        /// disposed at the end of OnTestOverride.
        /// </summary>
        public SmtpClient Client;
        /// <summary>
        /// Holds the certificate validator's log text from a rejected certificate. It is reset at
        /// the start of each test and reported with connect errors or as a warning on success.
        /// </summary>
        private string certificateError;
        /// <summary>
        /// Receives the MailKit protocol log during a test. It lives only inside one OnTestOverride
        /// call.
        /// </summary>
        private MemoryStream buffer;
        /// <summary>
        /// Start, finish and duration lines for connect and authentication, written after the
        /// protocol log when the log is saved.
        /// </summary>
        private StringBuilder additionalLog;

        public SmtpConfigContext(MainWindowContext parent, SmtpSection section, string name)
            : base(parent, section, name, false)
        {
            this.section = section;
            // Testing is possible only with network delivery, so CanTest starts out matching the
            // current delivery method.
            CanTest = HasNetwork;
        }

        // The smtp section has no keys to add.
        protected override bool OnAddOverride() => false;

        public string From
        {
            get => section.From;
            set
            {
                section.From = value;
                parent.HasChanges = true;
                RaisePropertyChanged();
            }
        }

        public string DeliveryFormat
        {
            get => section.DeliveryFormat.ToString();
            set
            {
                // The parse ignores case, so "international" maps to
                // SmtpDeliveryFormat.International. An unknown name throws from Enum.Parse before
                // the section or the change flag is touched.
                section.DeliveryFormat = (SmtpDeliveryFormat) Enum.Parse(typeof(SmtpDeliveryFormat), value, true);
                parent.HasChanges = true;
                RaisePropertyChanged();
            }
        }

        public bool HasNetwork
        {
            get => section.DeliveryMethod == SmtpDeliveryMethod.Network;
            set
            {
                // Only a true value changes DeliveryMethod; false updates just CanTest and the
                // notifications. HasDeliveryFolder is raised as well because both properties are
                // read from the same DeliveryMethod.
                if (value)
                {
                    section.DeliveryMethod = SmtpDeliveryMethod.Network;
                }

                CanTest = value;
                RaisePropertyChanged();
                RaisePropertyChanged("HasDeliveryFolder");
                RaisePropertyChanged("CanTest");
                parent.HasChanges = true;
            }
        }

        public string TargetName
        {
            get => section.Network.TargetName;
            set
            {
                section.Network.TargetName = value;
                RaisePropertyChanged();
                parent.HasChanges = true;
            }
        }

        public string Host
        {
            get => section.Network.Host;
            set
            {
                section.Network.Host = value;
                RaisePropertyChanged();
                parent.HasChanges = true;
            }
        }

        public string Port
        {
            get => section.Network.Port.ToString();
            set
            {
                // The text is parsed as an integer, so "587" stores 587 and non-numeric text
                // throws before any notification.
                section.Network.Port = int.Parse(value);
                RaisePropertyChanged();
                parent.HasChanges = true;
            }
        }

        public string ClientDomain
        {
            get => section.Network.ClientDomain;
            set
            {
                section.Network.ClientDomain = value;
                RaisePropertyChanged();
                parent.HasChanges = true;
            }
        }
        public string UserName
        {
            get => section.Network.UserName;
            set
            {
                section.Network.UserName = value;
                RaisePropertyChanged();
                parent.HasChanges = true;
            }
        }

        public string Password
        {
            get => section.Network.Password;
            set
            {
                section.Network.Password = value;
                RaisePropertyChanged();
                parent.HasChanges = true;
            }
        }

        public bool DefaultCredentials
        {
            get => section.Network.DefaultCredentials;
            set
            {
                section.Network.DefaultCredentials = value;
                RaisePropertyChanged();
                parent.HasChanges = true;
            }
        }

        public bool EnableSsl
        {
            get => section.Network.EnableSsl;
            set
            {
                section.Network.EnableSsl = value;
                RaisePropertyChanged();
                parent.HasChanges = true;
            }
        }

        public bool HasDeliveryFolder
        {
            get => section.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory;
            set
            {
                if (value)
                {
                    section.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                }

                // This is the mirror of the HasNetwork setter: a pickup folder disables testing,
                // and HasNetwork is re-raised because it reads the same DeliveryMethod.
                CanTest = !value;
                RaisePropertyChanged("HasNetwork");
                RaisePropertyChanged();
                RaisePropertyChanged("CanTest");
                parent.HasChanges = true;
            }
        }

        public string PickupDirectoryLocation
        {
            get => section.SpecifiedPickupDirectory.PickupDirectoryLocation;
            set
            {
                section.SpecifiedPickupDirectory.PickupDirectoryLocation = value;
                RaisePropertyChanged();
                parent.HasChanges = true;
            }
        }

        /// <summary>
        /// Returns null when the connection, and authentication if required, succeed; otherwise it
        /// returns the error text to show. Client is cleared first so that a failure during
        /// construction leaves nothing for OnTestOverride to disconnect.
        /// </summary>
        private string TestSmtpClient()
        {
            Client = null;
            var networkSettings = section.Network;
            if (string.IsNullOrEmpty(From))
            {
                return $"Config element {section.SectionInformation.Name} should have a from address specified.";
            }

            if (HasNetwork && networkSettings == null)
            {
                return "Network element must be specified.";
            }

            try
            {
                // The second argument leaves the buffer open when the client is disposed, so
                // OnTestOverride can still save the log afterwards.
                Client = new SmtpClient(new ProtocolLogger(buffer, true)
                {
                    LogTimestamps = true,
                    TimestampFormat = "O"
                });
            }
            catch (Exception e)
            {
                return "Error creating SmtpClient. Additional details:\r\n " + e.Message;
            }

            additionalLog = new StringBuilder();
            var sb = new StringBuilder();
            var fullCheckCallback = SslUtil.MakeCertificateValidationCallback(
                networkSettings.Host,
                null,
                Utilities.StringLogger(sb));
            // Wraps the full certificate check. On failure it captures the validator's log in
            // certificateError and returns false, which rejects the server certificate for this
            // connection.
            Client.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
            {
                if (fullCheckCallback(sender, certificate, chain, sslPolicyErrors))
                {
                    return true;
                }

                certificateError = sb.ToString();
                return false;
            };

            var now = DateTime.UtcNow;
            var connectResult = false;
            try
            {
                // With EnableSsl, Auto lets MailKit choose between an implicit TLS port and
                // STARTTLS; otherwise the session stays unencrypted.
                Client.Connect(
                    networkSettings.Host,
                    networkSettings.Port,
                    networkSettings.EnableSsl ? SecureSocketOptions.Auto : SecureSocketOptions.None);
                connectResult = true;
            }
            catch (Exception e)
            {
                // Any certificate error captured by the callback is appended below a separator, so
                // a TLS rejection explains the otherwise generic connect failure.
                return string.Format("Error connecting to host {0} on port {1}. Additional details:\r\n ",
                           networkSettings.Host,
                           networkSettings.Port) + e.Message + (string.IsNullOrEmpty(certificateError) ? "" : "\r\n----\r\n" + certificateError);
            }
            finally
            {
                // This runs on success and failure alike, and connectResult stays false if Connect
                // threw. A connect that took 1250 ms is logged as "1.25 seconds".
                additionalLog.Append("Connection started at " + now.ToString("O") + " \r\n");
                var finish = DateTime.UtcNow;
                additionalLog.Append(string.Format(
                    "Connection {0} at {1} in {2} seconds \r\n",
                    connectResult ? "succeeded" : "failed",
                    finish.ToString("O"),
                    (finish - now).TotalMilliseconds / 1000.0));
            }

            if (!string.IsNullOrEmpty(networkSettings.UserName))
            {
                bool? authResult = null;
                try
                {
                    // Removing XOAUTH2 stops MailKit from trying the configured password as an
                    // OAuth token.
                    Client.AuthenticationMechanisms.Remove("XOAUTH2");
                    // If the server does not advertise authentication, the step is skipped,
                    // authResult stays null and the test counts as a success.
                    if ((Client.Capabilities & SmtpCapabilities.Authentication) > 0)
                    {
                        // This is set to false before Authenticate and to true after it, so a
                        // throw is logged as "failed". Null marks an attempt that was never made,
                        // which the finally block does not log.
                        authResult = false;
                        now = DateTime.UtcNow;
                        Client.Authenticate(new NetworkCredential(networkSettings.UserName, networkSettings.Password));
                        authResult = true;
                    }
                }
                catch (Exception e)
                {
                    return string.Format(
                               "Error in authentication\r\n" +
                               "Capabilities reported:\r\n{0}\r\nAdditional details:\r\n ",
                               Client.Capabilities) + e.Message;
                }
                finally
                {
                    if (authResult != null)
                    {
                        additionalLog.Append("Authentication started at " + now.ToString("O") + " \r\n");
                        var finish = DateTime.UtcNow;
                        additionalLog.Append(string.Format(
                            "Authentication {0} at {1} in {2} seconds \r\n",
                            authResult == true ? "succeeded" : "failed",
                            finish.ToString("O"),
                            (finish - now).TotalMilliseconds / 1000.0));
                    }
                }
            }

            return null;
        }

        protected override void OnTestOverride()
        {
            string message = null;
            certificateError = null;
            buffer = new MemoryStream();
            // The progress window is closed when the using block ends, before any message box
            // appears.
            using (LongOperationWindow.Show("Testing connectivity", false, parent.mainWindow))
            {
                // Only network delivery is tested; otherwise message stays null.
                if (HasNetwork)
                {
                    message = TestSmtpClient();
                }
            }

            if (string.IsNullOrEmpty(message))
            {
                System.Windows.MessageBoxResult result;
                // A certificate error recorded on a test that still succeeded is shown as a
                // warning together with the offer to send an email.
                if (string.IsNullOrEmpty(certificateError))
                {
                    result = System.Windows.MessageBox.Show(
                        "Connection created successfully.\r\n" +
                        "Send Test Email?",
                        "Success...",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question);
                }
                else
                {
                    result = System.Windows.MessageBox.Show(
                        "Connection created successfully but the following certificate " +
                        "validation error was encountered.\r\n" +
                        "Send Test Email?\r\n" +
                        "----\r\n" + certificateError,
                        "Warning...",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question);
                }

                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    new SmtpConnectionTestWindow(this).ShowDialog();
                }
            }
            else
            {
                ShowError(message);
            }

            if (System.Windows.MessageBox.Show(
                    "Do you want to save the protocol log?",
                    "Question...",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            {
                var dialog = new System.Windows.Forms.SaveFileDialog
                {
                    Filter = "text files (.txt)|*.txt",
                    FilterIndex = 1,
                    DefaultExt = ".txt"
                };

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        using (var file = dialog.OpenFile())
                        {
                            // The buffer is rewound because the logger left its position at the
                            // end. The timing text is then written after the protocol bytes, and
                            // disposing the writer flushes it into the file.
                            buffer.Seek(0, SeekOrigin.Begin);
                            buffer.CopyTo(file);
                            using (var sw = new StreamWriter(file, Encoding.UTF8))
                            {
                                sw.Write(additionalLog.ToString());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ShowError("Error saving log. Additional details: " + e.Message);
                    }
                }
            }

            // Errors from Disconnect and Dispose are ignored so that cleanup always reaches the
            // buffer disposal, including when the client never connected.
            try
            {
                Client?.Disconnect(true);
            }
            catch
            {
            }

            try
            {
                Client?.Dispose();
            }
            catch
            {
            }

            buffer?.Dispose();
            // Set to null so that no later code writes to the disposed stream.
            buffer = null;
        }

        public void ShowError(string message)
        {
            // MessageBoxImage.Hand shows the same stop icon as Error.
            System.Windows.MessageBox.Show(
                message,
                "Error...",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Hand);
        }
    }
}
