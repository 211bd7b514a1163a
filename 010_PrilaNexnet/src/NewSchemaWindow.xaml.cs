using PrilaNex.net.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;

namespace PrilaNex.net
{
  internal partial class NewSchemaWindow : PrilaNexWindow
  {
    /// <summary>
    /// The base receives a new NewSchemaWindowContext, so each window instance starts with its own
    /// unshared state.
    /// </summary>
    public NewSchemaWindow() : base(new NewSchemaWindowContext())
    {
      InitializeComponent();
    }
  }
}
