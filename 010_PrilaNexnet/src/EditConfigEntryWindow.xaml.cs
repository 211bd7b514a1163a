/*
 * Hosts a caller-supplied UserControl as the whole content of a window and lets the window take
 * over the control's explicit size. The constructor loads the window's markup, sets the icon and
 * content, and copies the control's sizes. Once the window is loaded, it attaches the current
 * overlay layer to itself and activates itself.
 */
using System.Windows;

namespace PrilaNex.net {
    
    
    /// <summary>
    /// EditConfigEntryWindow
    /// </summary>
    internal class EditConfigEntryWindow : PrilaNex.net.PrilaNexWindowBase, System.Windows.Markup.IComponentConnector {
        
        /// <summary>
        /// Set by InitializeComponent and Connect; once it is true, later InitializeComponent calls
        /// return without loading the markup again.
        /// </summary>
        private bool _contentLoaded;
        public EditConfigEntryWindow(System.Windows.Controls.UserControl content) {
            this.InitializeComponent();
            this.Loaded += Window_Loaded;
            Icon = PrilaNex.net.Utils.WpfHelpers.GetImageSource("Images/Icon.ico");
            this.Content = content;
            // A size that was never set is NaN, so only explicit sizes move to the window. For
            // example, a content Width of 400 makes the window 400 wide, and clearing the
            // control's width lets it stretch to the window's client area instead of staying fixed
            // at 400.
            if (!double.IsNaN(content.Width)) {
                this.Width = content.Width;
                content.ClearValue(FrameworkElement.WidthProperty);
            }
            if (!double.IsNaN(content.Height)) {
                this.Height = content.Height;
                content.ClearValue(FrameworkElement.HeightProperty);
            }            
        }

        /// <summary>
        /// OverlayLayer.Load is called before Current is read, so the overlay exists before it is
        /// attached to this window.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e) {
            OverlayLayer.Load();
            OverlayLayer.Current.AttachToWindow(this,true);
            this.Activate();
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PrilaNex.net;V2.18.5.0;component/editconfigentrywindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\EditConfigEntryWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // No element is connected here; the only effect is marking the content as loaded.
            this._contentLoaded = true;
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            // Binds a handler, named by string, to this window instance.
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
    }
}
