using System;
using System.Windows;
using MimeKit;

namespace ConfigEditor
{
    /// <summary>
    /// Sends a test email through the SMTP client SmtpConfigContext has just connected.
    /// </summary>
    public partial class SmtpConnectionTestWindow : Window
    {
        private readonly SmtpConfigContext context;

        public SmtpConnectionTestWindow(SmtpConfigContext context)
        {
            InitializeComponent();
            this.context = context;
            fromBox.Text = context.From;
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var message = new MimeMessage();
                message.From.Add(MailboxAddress.Parse(context.From));
                message.To.Add(MailboxAddress.Parse(toBox.Text));
                message.Subject = subjectBox.Text;
                message.Body = new TextPart("plain") { Text = "Test email sent by the PrilaNex Config Editor." };
                context.Client.Send(message);
                MessageBox.Show("Test email sent.", "Success...", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                Close();
            }
            catch (Exception ex)
            {
                context.ShowError("Error sending test email. Additional details:\r\n " + ex.Message);
            }
        }
    }
}
