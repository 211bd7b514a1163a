/*
 * Window that hands its SendEmailContext to the PrilaNexWindow base and builds its XAML-declared
 * layout.
 */
using Newtonsoft.Json.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for SendEmail.xaml
    /// </summary>
    internal partial class SendEmailWindow : PrilaNexWindow
    {

        public SendEmailWindow(SendEmailContext context) : base(context)
        {
            // Runs after the base constructor has received the context.
            InitializeComponent();
        }
    }
}
