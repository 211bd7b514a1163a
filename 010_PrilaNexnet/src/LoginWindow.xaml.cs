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
  }
}
