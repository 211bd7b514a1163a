using PrilaNex.net.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;

namespace PrilaNex.net
{
  internal partial class LoginWindow : PrilaNexWindow
  {
    public LoginWindow() : base(new LoginWindowContext())
    {
      InitializeComponent();
    }

    /// <summary>
    /// Pushes a picked address into the bound text at once instead of waiting for focus to leave
    /// the box.
    /// </summary>
    private void Url_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      (sender as ComboBox).GetBindingExpression(ComboBox.TextProperty).UpdateSource();
    }

    /// <summary>
    /// Hands the typed password to the context: a PasswordBox's password cannot be bound.
    /// </summary>
    private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
      ((LoginWindowContext)Context).Password = passwordBox.Password;
    }
  }
}
