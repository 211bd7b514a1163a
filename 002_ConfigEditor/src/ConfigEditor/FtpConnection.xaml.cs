using PrilaNex.AppModel;
using PrilaNex.net;
using System.Windows;
using System.Windows.Forms;

namespace ConfigEditor
{
    /// <summary>
    /// Interaction logic for FtpConnection.xaml
    /// </summary>
    public partial class FtpConnection : Window
    {
        /// <summary>
        /// Hands the window itself to the context so the context's commands can close it.
        /// </summary>
        public FtpConnection(ConfigKeyValuePair entry, string folderPath)
        {
            InitializeComponent();

            this.DataContext = new FtpConnectionContext(entry, folderPath, this);
            var context = (FtpConnectionContext)this.DataContext;

            // The password boxes take no binding: they are filled and read here.
            passwordValue.Password = context.Password;
            proxyPasswordValue.Password = context.ProxyPassword;
            passwordValue.PasswordChanged += (s, e) => context.Password = passwordValue.Password;
            proxyPasswordValue.PasswordChanged += (s, e) => context.ProxyPassword = proxyPasswordValue.Password;
        }
    }
}
