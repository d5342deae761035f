/*
 * Shows a window bound to its own port name; Pump's constructor opens one when its serial port
 * cannot be opened.
 */
using IRISCommon.PrintManager;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace WpfApp1
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : Window, INotifyPropertyChanged
    {
        private string port;

        public string PortName
        {
            get { return port; }
            set
            {
                port = value;
                NotifyPropertyChanged();
            }
        }

        public ErrorWindow(string portname)
        {
            InitializeComponent();
            // The field is set without raising PropertyChanged, which is enough because
            // DataContext is assigned on the next line and the bindings read the value then.
            port = portname;
            DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
