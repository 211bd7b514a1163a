/*
 * Binding context for the settings window that exposes the shared SKSettings instance and a
 * command that restores defaults after the user confirms.
 */
using System.Windows;

namespace PrilaNex.net
{
    class SettingsContext : WindowContext
    {
        public SettingsContext()
        {
            RestoreDefaultsCommand = new DelegateCommand(OnRestoreDefaultsExecuted);
        }

        #region Public Properties

        public SKSettings Settings { get { return SKSettings.Instance; } }

        public DelegateCommand RestoreDefaultsCommand { get; private set; }

        #endregion

        #region Commands Implementation

        private void OnRestoreDefaultsExecuted(DelegateCommand cmd)
        {
            // Defaults are restored only when the prompt returns true; declining leaves the
            // settings unchanged.
            if (PrilaNexRibbon.ShowPrompt("This will restore the default settings for PrilaNex on this system.", true))
            {
                // Restore to Default!
                Settings.RestoreDefaults();
            }
        }

        #endregion
    }
}
