/*
 * Holds one stream's settings panel: title, reagent name, concentration, syringe ID and volume.
 * The control binds to itself and raises PropertyChanged for each edit. Its properties have the
 * same names as those Start_button reads when it logs the streams, computes rates and sets up the
 * pumps.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace WpfApp1
{
    /// <summary>
    /// UserControl1.xaml 的互動邏輯
    /// </summary>
    public partial class UserControl1 : UserControl, INotifyPropertyChanged
    {
        private string title = "Stream 1";

        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                NotifyPropertyChanged();
            }
        }

        private string reagentName = "Reagent Name";
        public string ReagentName
        {
            get { return reagentName; }
            set
            {
                reagentName = value;
                NotifyPropertyChanged();
            }
        }


        private bool isConcentrationReadOnly = true;
        public bool IsConcentrationReadOnly
        {
            get { return isConcentrationReadOnly; }
            // The field initializer never touches ConcentrationTextbox, so the box
            // stays enabled until this setter runs, and in MainWindow the XAML sets it.
            set { isConcentrationReadOnly = value; ConcentrationTextbox.IsEnabled = !value; NotifyPropertyChanged(); }
        }
        public double Concentration
        {
            get { return concentration; }
            set
            {
                concentration = value;
                NotifyPropertyChanged();
            }
        }

        public double SyringeID
        {
            get { return syringeID; }
            set
            {
                syringeID = value;
                NotifyPropertyChanged();
            }
        }

        public double Volume
        {
            get { return volume; }
            set
            {
                volume = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// As an auto-property it raises no PropertyChanged, so bindings do not see values assigned
        /// from code.
        /// </summary>
        public double FlowRate
        {
            get; set;
        }

        public UserControl1()
        {
            InitializeComponent();
            // Setting DataContext here overrides the one inherited from the parent, so bindings
            // placed on this control resolve against the control itself.
            this.DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The fields are zero until a binding or caller sets them; a zero concentration makes the
        /// matching rate infinite in UpdateFlowRate.
        /// </summary>
        private double concentration;
        private double syringeID;
        private double volume;
    }
}
