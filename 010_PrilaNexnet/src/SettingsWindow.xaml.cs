using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// Этот класс является окном настроек
    /// </summary>
    internal partial class SettingsWindow : PrilaNexWindow
    {
        /// <summary>
        /// Конструктор окна настроек
        /// </summary>
        public SettingsWindow() : 
            base(new SettingsContext())
        {
            // Builds the button declared in XAML and wires its Click to OnReduceFileSize; without
            // it the window stays empty.
            this.InitializeComponent();
        }

        /// <summary>
        /// Обработчик нажатия кнопки "Уменьшить размер файлов"
        /// </summary>
        private void OnReduceFileSize(object sender, RoutedEventArgs e)
        {
            CalculationHelper.ReduceFileSize();
        }
    }
}
