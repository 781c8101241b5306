/*
 * Holds the editable fields of an MQTT broker connection form and moves them to and from a
 * ConnectionSettings object. Load copies Settings into the string and flag properties each time
 * Settings is replaced. The OK command parses the port, writes every field back into Settings
 * (creating it if none exists) and then invokes CloseUC; the cancel command only sets Abort and
 * invokes CloseUC. GetCurrentConnectionSettings builds a separate snapshot without touching
 * Settings. Toggling UseCertificate overwrites Port with the default port for the chosen mode.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms;

namespace TwinCAT.IoT.MQTT
{
    /// <summary>
    /// Broker connect view model class
    /// </summary>
    public class BrokerConnectVM : ModelBase
    {
        /// <summary>
        /// Each file chooser creates a new dialog, and only the most recent one is kept here.
        /// </summary>
        private OpenFileDialog openFileDialog = null;
        /// <summary>
        /// Starting at true makes the false that Load assigns while Settings is null count as a
        /// change, so the constructor ends with Port set to 1883.
        /// </summary>
        private bool useCertificate = true;
        private ConnectionSettings settings = null;
        private string brokerName = null;
        private string userName = null;
        private string password = null;
        private string port = null;
        private string caValue;
        private string certValue;
        private string keyValue;
        private string keyPwd;
        /// <summary>
        /// Only the cancel command sets this, and nothing resets it, so once true it stays true for
        /// this instance.
        /// </summary>
        private bool abort = false;
        /// <summary>
        /// Starts as Visible, the zero value of Visibility, until CancelVis is assigned.
        /// </summary>
        private Visibility cancelVis;

        ICommand _ChooseCA_Click = null;
        ICommand _ChooseCert_Click = null;
        ICommand _ChooseKey_Click = null;
        ICommand _OK_Click = null;
        ICommand _Cancel_Click = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public BrokerConnectVM()
        {
            openFileDialog = null;
            // Each command wraps a parameterless private handler and ignores the command
            // parameter.
            ChooseCA_Click = new RelayCommand(o => ChooseCA());
            ChooseCert_Click = new RelayCommand(o => ChooseCert());
            ChooseKey_Click = new RelayCommand(o => ChooseKey());
            OK_Click = new RelayCommand(o => Enter_Click());
            Cancel_Click = new RelayCommand(o => Abort_Click());
            // Load runs last: with Settings still null it forces UseCertificate to false and
            // thereby sets Port to 1883.
            Load();
        }

        /// <summary>
        /// Connection settings
        /// </summary>
        public ConnectionSettings Settings
        {
            get { return settings; }
            set
            {
                // Setting the same instance again does nothing; a different instance, including
                // null, raises the notification and then reloads the fields.
                if (settings != value)
                {
                    settings = value;
                    RaisePropertyChanged("Settings");
                    // For a null value, Load leaves the text fields unchanged and only sets
                    // UseCertificate to false.
                    Load();
                }
            }
        }

        /// <summary>
        /// Broker name
        /// </summary>
        public string BrokerName
        {
            get { return brokerName; }
            set
            {
                if(brokerName != value)
                {
                    brokerName = value;
                    RaisePropertyChanged("BrokerName");
                }
            }
        }

        /// <summary>
        /// User name
        /// </summary>
        public string UserName
        {
            get { return userName; }
            set
            {
                if(userName != value)
                {
                    userName = value;
                    RaisePropertyChanged("UserName");
                }
            }
        }

        /// <summary>
        /// Password
        /// </summary>
        public string Password
        {
            get { return password; }
            set
            {
                if(password != value)
                {
                    password = value;
                    RaisePropertyChanged("Password");
                }
            }
        }

        /// <summary>
        /// Port
        /// </summary>
        public string Port
        {
            get { return port; }
            set
            {
                if (port != value)
                {
                    port = value;
                    RaisePropertyChanged("Port");
                }
            }
        }

        /// <summary>
        /// Use certificate for encryption
        /// </summary>
        public bool UseCertificate
        {
            get { return useCertificate; }
            set
            {
                if(useCertificate != value)
                {
                    useCertificate = value;
                    RaisePropertyChanged("UseCertificate");

                    // Only a real change of the flag reaches here, and it replaces any custom Port
                    // with the mode default: 8883 with certificates, 1883 without.
                    if(useCertificate)
                    {
                        Port = "8883";
                    }
                    else
                    {
                        Port = "1883";
                    }
                }
            }
        }

        /// <summary>
        /// Path to CA Certificate value
        /// </summary>
        public string CAValue
        {
            get { return caValue; }
            set
            {
                if (caValue != value)
                {
                    caValue = value;
                    RaisePropertyChanged("CAValue");
                }
            }
        }

        /// <summary>
        /// Path to certificate value
        /// </summary>
        public string CertValue
        {
            get { return certValue; }
            set
            {
                if (certValue != value)
                {
                    certValue = value;
                    RaisePropertyChanged("CertValue");
                }
            }
        }

        /// <summary>
        /// Path to Key certificate value
        /// </summary>
        public string KeyValue
        {
            get { return keyValue; }
            set
            {
                if (keyValue != value)
                {
                    keyValue = value;
                    RaisePropertyChanged("KeyValue");
                }
            }
        }

        /// <summary>
        /// keyValue pwd
        /// </summary>
        public string KeyPwd
        {
            get { return keyPwd; }
            set
            {
                if (keyPwd != value)
                {
                    keyPwd = value;
                    RaisePropertyChanged("KeyPwd");
                }
            }
        }

        /// <summary>
        /// Oberation aborted
        /// </summary>
        public bool Abort
        {
            get { return abort; }
        }

        /// <summary>
        /// Set cancel button visibility
        /// </summary>
        public Visibility CancelVis
        {
            get { return cancelVis; }
            set
            {
                // Unlike the other setters, this one raises the notification even when the value
                // is unchanged.
                cancelVis = value;
                RaisePropertyChanged("CancelVis");
            }
        }

        #region Commands
        /// <summary>
        /// Command CA choose click
        /// </summary>
        public ICommand ChooseCA_Click
        {
            get
            {
                return _ChooseCA_Click;
            }
            set
            {
                if (value != _ChooseCA_Click)
                {
                    _ChooseCA_Click = value;
                }
            }
        }

        /// <summary>
        /// Command Cert choose click
        /// </summary>
        public ICommand ChooseCert_Click
        {
            get
            {
                return _ChooseCert_Click;
            }
            set
            {
                if (value != _ChooseCert_Click)
                {
                    _ChooseCert_Click = value;
                }
            }
        }

        /// <summary>
        /// Command Key choose click
        /// </summary>
        public ICommand ChooseKey_Click
        {
            get
            {
                return _ChooseKey_Click;
            }
            set
            {
                if (value != _ChooseKey_Click)
                {
                    _ChooseKey_Click = value;
                }
            }
        }

        /// <summary>
        /// Command OK Click
        /// </summary>
        public ICommand OK_Click
        {
            get
            {
                return _OK_Click;
            }
            set
            {
                if (value != _OK_Click)
                {
                    _OK_Click = value;
                }
            }
        }

        /// <summary>
        /// Command cancel click
        /// </summary>
        public ICommand Cancel_Click
        {
            get
            {
                return _Cancel_Click;
            }
            set
            {
                if (value != _Cancel_Click)
                {
                    _Cancel_Click = value;
                }
            }
        }
        #endregion

        #region Delegates and Events
        /// <summary>
        /// Delegate for close user control
        /// </summary>
        public delegate void Close();
        /// <summary>
        /// Event for close user control
        /// </summary>
        public Close CloseUC
        {
            // A plain delegate property, not an event, so each assignment replaces the previous
            // handler; both OK and cancel call whatever is stored here.
            get { return closeUC; }
            set
            {
                if (closeUC != value)
                {
                    closeUC = value;
                    RaisePropertyChanged("CloseUC");
                }
            }
        }
        private Close closeUC;
        #endregion

        /// <summary>
        /// Get current brokerconnect settings
        /// </summary>
        /// <returns></returns>
        public ConnectionSettings GetCurrentConnectionSettings()
        {
            // int.Parse throws FormatException for non-numeric or empty text, OverflowException
            // outside the Int32 range and ArgumentNullException for null, and the exception
            // reaches the caller.
            ConnectionSettings ret = new ConnectionSettings()
            {
                Broker = BrokerName,
                WithCertificates = UseCertificate,
                UserID = UserName,
                Password = Password,
                BrokerPort = int.Parse(Port),
                CA_Certificate = CAValue,
                Cert_Certificate = CertValue,
                Key_Certificate = KeyValue,
                Key_Pwd = KeyPwd,
            };
            return ret;
        }

        /// <summary>
        /// Load data
        /// </summary>
        private void Load()
        {
            if (Settings != null)
            {
                BrokerName = Settings.Broker;
                // Order matters: copying the flag can overwrite Port with a default, so BrokerPort
                // is copied afterwards. Example: the flag was false and the settings hold true and
                // 1884, so Port briefly becomes "8883" and then "1884".
                UseCertificate = Settings.WithCertificates;
                UserName = Settings.UserID;
                Password = Settings.Password;
                Port = Settings.BrokerPort.ToString();
                CAValue = Settings.CA_Certificate;
                CertValue = Settings.Cert_Certificate;
                KeyValue = Settings.Key_Certificate;
                KeyPwd = Settings.Key_Pwd;
            }
            else
            {
                // The text fields keep their current values; only the flag and, through it, Port
                // are reset.
                UseCertificate = false;
            }
        }

        /// <summary>
        /// Choose CA button
        /// </summary>
        private void ChooseCA()
        {
            openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Filter = "Certificate Files|*.crt;*.pem;*.key|All Files|*.*";
            openFileDialog.FilterIndex = 0;
            openFileDialog.FileName = "";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The dialog's FileName is the full path of the chosen file; cancelling leaves
                // CAValue as it was.
                CAValue = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Choose client certificate button
        /// </summary>
        private void ChooseCert()
        {
            openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Filter = "Certificate Files|*.crt;*.pem;*.key|All Files|*.*";
            openFileDialog.FilterIndex = 0;
            openFileDialog.FileName = "";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Cancelling the dialog leaves CertValue unchanged.
                CertValue = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Choose client certificate key button
        /// </summary>
        private void ChooseKey()
        {
            openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Filter = "Certificate Files|*.crt;*.pem;*.key|All Files|*.*";
            openFileDialog.FilterIndex = 0;
            openFileDialog.FileName = "";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Cancelling the dialog leaves KeyValue unchanged.
                KeyValue = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// OK Button clicked
        /// </summary>
        private void Enter_Click()
        {
            try
            {
                // The port is parsed before any field is written, so a port that does not parse
                // leaves Settings untouched.
                int brokerPort = int.Parse(Port);
                if (Settings == null)
                {
                    // The field is written directly, so no change notification is raised and Load
                    // does not run; running Load would copy the empty new object over the fields
                    // that are about to be saved.
                    settings = new ConnectionSettings();
                }

                // The existing object is updated in place, so anyone holding the same
                // ConnectionSettings reference sees the new values.
                Settings.Broker = BrokerName;
                Settings.WithCertificates = UseCertificate;
                Settings.UserID = UserName;
                Settings.Password = Password;
                Settings.BrokerPort = brokerPort;
                Settings.CA_Certificate = CAValue;
                Settings.Cert_Certificate = CertValue;
                Settings.Key_Certificate = KeyValue;
                Settings.Key_Pwd = KeyPwd;
            }
            catch
            {
                // Nothing was saved, so the control stays open for the port to be corrected.
                return;
            }
            // CloseUC is reached only after a successful save; with no delegate assigned, OK saves
            // and nothing closes.
            if(CloseUC != null)
            {
                CloseUC();
            }
        }

        /// <summary>
        /// Cancel button clicked
        /// </summary>
        private void Abort_Click()
        {
            // The fields and Settings are left as they were; only the flag records that the user
            // cancelled.
            abort = true;
            if (CloseUC != null)
            {
                CloseUC();
            }
        }
    }
}
