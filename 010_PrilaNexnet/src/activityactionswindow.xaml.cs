/*
 * A WPF window that hands its context to the base window, initializes that context, then loads its
 * XAML-defined content.
 */
using System.Windows;
using System.Windows.Media.Effects;

namespace PrilaNex.net
{
    internal partial class ActivityActionsWindow : PrilaNexWindow
    {
        public ActivityActionsWindow(ActivityActionsContext context) : base(context)
        {
            // The context is initialized before InitializeComponent, so it is prepared before the
            // XAML content is built.
            context.Initialize();

            InitializeComponent();
        }
    }
}
