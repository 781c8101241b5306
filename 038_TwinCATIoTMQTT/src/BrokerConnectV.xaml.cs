/*
 * Hosts the broker connection form and gives its owner typed access to the view model behind it.
 * The constructor installs a new BrokerConnectVM as DataContext. The settings property, the
 * cancel-button switch and the check button all reach that model by type-testing DataContext, so
 * each one does nothing, or returns null, if DataContext holds another type. The check button
 * shows a ConnectionCheck_Form modally, owned by the surrounding window and given a snapshot of
 * the current field values.
 */
using System;
using System.Windows;

namespace TwinCAT.IoT.MQTT
{
    /// <summary>
    /// Interaction logic for BrokerConnectV.xaml
    /// </summary>
    public partial class BrokerConnectV
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public BrokerConnectV()
        {
            InitializeComponent();

            // DataContext is assigned after InitializeComponent, and every other member here
            // expects it to be a BrokerConnectVM.
            DataContext = new BrokerConnectVM();
        }

        /// <summary>
        /// Connection settings
        /// </summary>
        public ConnectionSettings ConnectionSettings
        {
            get
            {
                if(DataContext != null && DataContext is BrokerConnectVM)
                {
                    return ((BrokerConnectVM)DataContext).Settings;
                }
                return null;
            }
            set
            {
                // Assigning the view model's Settings reloads every field from the new object and
                // so replaces unsaved edits; the equality test skips that reload when the same
                // instance is passed again.
                if (DataContext != null && DataContext is BrokerConnectVM && ((BrokerConnectVM)DataContext).Settings != value)
                {
                    ((BrokerConnectVM)DataContext).Settings = value;
                }
            }
        }

        /// <summary>
        /// Set visibility of cancel button
        /// </summary>
        /// <param name="withCancel"></param>
        public void SetCancelBtnVisible(bool withCancel)
        {
            // Hidden, unlike Collapsed, keeps the button's layout space when cancel is not
            // offered.
            if (DataContext != null && DataContext is BrokerConnectVM)
            {
                ((BrokerConnectVM)DataContext).CancelVis = withCancel ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Check button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCheckConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ConnectionCheck_Form frm = new ConnectionCheck_Form();
                frm.Owner = Window.GetWindow(this);
                if (DataContext != null && DataContext is BrokerConnectVM)
                {
                    // The snapshot is a new object, so the check sees unsaved edits without
                    // changing Settings; a port text that int.Parse rejects throws here, the
                    // exception lands in the catch below, and no dialog is shown.
                    frm.ConnectionSettings = ((BrokerConnectVM)DataContext).GetCurrentConnectionSettings();
                }

                frm.ShowDialog();
            }
            catch (Exception)
            { }
        }
    }
}
