/*
 * Supplies the About window's version text and a mail command that hands a mailto link to
 * Process.Start, showing an error box if launching fails.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace PrilaNex.net
{
    internal class AboutWindowContext : WindowContext
    {
        public AboutWindowContext()
        {
            Version = LicenseManager._getVersionStr();
            MailCommand = new DelegateCommand(OnMailCommandExecuted);
        }

        public string Version { get; set; }

        public DelegateCommand MailCommand { get; private set; }

        private void OnMailCommandExecuted(DelegateCommand command)
        {
            var emailAddress = "mailto:support@vendor.example";
            // Any exception from the launch, such as having no mail handler, is caught and
            // reported.
            try
            {
                Process.Start(emailAddress);
            }
            catch
            {
                MessageBox.Show("That e-mail address is invalid.", "E-mail error");
            }
        }

    }
}
