/*
 * Shows a dialog for editing PDF setup held in a PdfSetupContext. An existing setup is loaded into
 * the context's viewer properties on construction, OK sets Accepted before closing, and Cancel
 * just closes. Show opens the window through CurrentDialog and calls the caller's callback when it
 * closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for PdfSetupWindow.xaml
    /// </summary>
    internal partial class PdfSetupWindow : PrilaNexWindow
    {
        PdfSetupContext PdfContext;
        public PdfSetupWindow(PdfSetupContext context) : base(context)
        {
            InitializeComponent();
            PdfContext = context;
            // Only a setup that is not new has stored values to load.
            if (!PdfContext.IsNew)
                LoadImgViewer();
        }

        public static void Show(PdfSetupContext context, Action onClosed)
        {
            CurrentDialog.OpenFunctionWindow(() =>
            {
                var wnd = new PdfSetupWindow(context);
                // onClosed runs on every close, OK or Cancel; callers check Accepted to tell
                // which.
                wnd.Closed += (s, e) => onClosed();
                return wnd;
            });
        }

        /// <summary>
        /// Declared with new to hide the base class handlers of the same name.
        /// </summary>
        new private void OnClickOk(object sender, RoutedEventArgs e)
        {
            PdfContext.Accepted = true;
            Close();
        }

        new private void OnClickCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void LoadImgViewer()
        {
            PdfContext.UpdateSelection();

            PdfContext.UpdateHeaderFooter();
            PdfContext.SetEditableProperties();
            PdfContext.UpdateEndOffsetProp();
            // Setting IsNew to true stops a later window on the same context from loading again.
            PdfContext.IsNew = true;

        }
    }
}
