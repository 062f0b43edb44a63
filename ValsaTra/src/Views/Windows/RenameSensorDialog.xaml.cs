/*
 * Modal text prompt that returns an edited sensor name; SensorName changes only when OK is
 * pressed.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace ValsaTra.Views.Windows
{
    public partial class RenameSensorDialog : FluentWindow
    {
        public string SensorName { get; private set; }

        public RenameSensorDialog(string sensorName)
        {
            SensorName = sensorName;
            InitializeComponent();
            inputTextBox.Text = SensorName;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SensorName = inputTextBox.Text;
            // Setting DialogResult makes ShowDialog return true; Cancel returns false and leaves
            // SensorName as it was passed in.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
