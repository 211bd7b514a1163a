/*
 * Asks the user for a value through either a password box or a plain text box. The constructor
 * passes the message, key, timeout and input type to the base window as an InputPromptContext, and
 * the Loaded handler expects to find that context as the DataContext. As the markup loads, Connect
 * stores the two input controls. On Loaded, a password prompt has its typed text copied into the
 * context's Input, and whichever box is in use receives focus.
 */
using System.Windows;

namespace PrilaNex.net {
    
    
    /// <summary>
    /// InputPromptWindow
    /// </summary>
    internal class InputPromptWindow : PrilaNex.net.PrilaNexWindow, System.Windows.Markup.IComponentConnector {
        
        
        #line 20 "..\..\InputPromptWindow.xaml"
        /// <summary>
        /// Assigned by Connect for connection id 1.
        /// </summary>
        internal System.Windows.Controls.PasswordBox passwordBox;
        
        #line default
        #line hidden
        
        
        #line 21 "..\..\InputPromptWindow.xaml"
        /// <summary>
        /// Assigned by Connect for connection id 2.
        /// </summary>
        internal System.Windows.Controls.TextBox txtBox;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        /// <summary>
        /// All four arguments go into the context unchanged; this class reads only IsPassword and
        /// writes Input.
        /// </summary>
        public InputPromptWindow(string message, string key, int timeout, string inputType) : base(new InputPromptContext(message, key, timeout, inputType)) {
            this.InitializeComponent();

            // Focus is set on Loaded, once the controls belong to a shown window.
            this.Loaded += InputPromptWindow_Loaded;
        }

        private void InputPromptWindow_Loaded(object sender, RoutedEventArgs e) {
            // If the DataContext is not an InputPromptContext, the as cast yields null and reading
            // IsPassword throws.
            if ((DataContext as InputPromptContext).IsPassword) {
                // A PasswordBox has no bindable text: what is typed becomes the context's Input.
                passwordBox.PasswordChanged += (s, a) => (DataContext as InputPromptContext).Input = passwordBox.Password;
                passwordBox.Focus();
            } else {
                txtBox.Focus();
            }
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
            System.Uri resourceLocater = new System.Uri("/PrilaNex.net;V2.18.5.0;component/inputpromptwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\InputPromptWindow.xaml"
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
            // Ids 1 and 2 store a control and return at once, so the flag below is set only for
            // any other id.
            switch (connectionId)
            {
            case 1:
            this.passwordBox = ((System.Windows.Controls.PasswordBox)(target));
            return;
            case 2:
            this.txtBox = ((System.Windows.Controls.TextBox)(target));
            return;
            }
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
