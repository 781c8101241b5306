/*
 * Hosts the connection check display around a ConnectionCheckVM. The parameterless constructor
 * creates a view model without settings and starts the check when the control loads, so settings
 * assigned through ConnectionSettings before that point are the ones checked. The constructor that
 * takes settings passes them to the view model, whose own constructor runs the check at once, and
 * it does not subscribe to Loaded.
 */
using System.Windows;

namespace TwinCAT.IoT.MQTT
{
    /// <summary>
    /// Interaction logic for ConnectionCheckV.xaml
    /// </summary>
    public partial class ConnectionCheckV
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectionCheckV()
        {
            InitializeComponent();
            DataContext = new ConnectionCheckVM();
            // The subscription comes after DataContext is set because the handler reads ViewModel.
            Loaded += ConnectionCheckV_Loaded;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="settings"></param>
        public ConnectionCheckV(ConnectionSettings settings)
        {
            InitializeComponent();
            DataContext = new ConnectionCheckVM(settings);
        }

        /// <summary>
        /// Interaction logic
        /// </summary>
        public ConnectionSettings ConnectionSettings
        {
            get
            {
                if (DataContext != null && DataContext is ConnectionCheckVM)
                {
                    return ((ConnectionCheckVM)DataContext).Settings;
                }
                return null;
            }
            set
            {
                // Assigning settings here does not start a check; the check runs from the Loaded
                // handler.
                if (DataContext != null && DataContext is ConnectionCheckVM && ((ConnectionCheckVM)DataContext).Settings != value)
                {
                    ((ConnectionCheckVM)DataContext).Settings = value;
                }
            }
        }

        /// <summary>
        /// Get viewModel
        /// </summary>
        internal ConnectionCheckVM ViewModel
        {
            get
            {
                return DataContext as ConnectionCheckVM;
            }
        }

        /// <summary>
        /// Control loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectionCheckV_Loaded(object sender, RoutedEventArgs e)
        {
            // RunCheck does nothing if no settings were assigned by the time the control loads.
            ViewModel.RunCheck();
        }
    }
}
