/*
 * Opens a window whose context is created right after a ribbon call with true.
 */
using System.Windows;

namespace PrilaNex.net
{
    internal partial class SuppressMessagesWindow : PrilaNexWindow
    {
        #region functions

        public SuppressMessagesWindow() : base(CreateContext())
        {
            InitializeComponent();
        }
        #endregion

        #region private functions
        /// <summary>
        /// Static because it runs in the base constructor call, before the instance exists, so the
        /// ribbon call comes before InitializeComponent.
        /// </summary>
        private static WindowContext CreateContext()
        {
            PrilaNexRibbon.FindFormulaInRange(true);
            return new SuppressMessagesContext();
        }
        #endregion

    }
}
