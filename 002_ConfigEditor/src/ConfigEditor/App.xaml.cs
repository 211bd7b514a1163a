using System.Windows;

namespace ConfigEditor
{
    public partial class App : Application
    {
    }
}
