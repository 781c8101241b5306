/*
 * Runs a broker connection check and turns its results into bindable data. ConnectionCheckVM
 * starts a TcIoTConnectionCheck on the current settings. It adds one ConnCheckMsgVM to Messages
 * for each sub-result and, when the end result arrives, sets ResultText and ResultImage.
 * ConnCheckMsgVM pairs a result's arguments with a status icon, and its static GetImage, used by
 * both classes, turns an embedded bitmap into a frozen WPF BitmapImage. Additions to Messages
 * happen under a lock that is also registered with WPF collection synchronization, so bindings and
 * the code that adds messages use the same lock object.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Data;

namespace TwinCAT.IoT.MQTT
{
    /// <summary>
    /// Check messages viewmodel class
    /// </summary>
    public class ConnCheckMsgVM
    {
        private BitmapImage _img = null;
        private CheckResultEventArgs _args;

        /// <summary>
        /// Standard constructor
        /// </summary>
        public ConnCheckMsgVM()
        {
            _img = null;
            // The default holds empty texts, ResultState.None and zero, and leaves Image null
            // instead of loading the information icon.
            _args = new CheckResultEventArgs("", ResultState.None, 0, "", "");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="args"></param>
        public ConnCheckMsgVM(CheckResultEventArgs args)
        {
            _args = args;
            // The icon is chosen once, from the result state, at construction.
            _img = GetImage(_args.Result);
        }

        /// <summary>
        /// Check message arguments
        /// </summary>
        public CheckResultEventArgs Data
        {
            get
            {
                return _args;
            }
        }

        /// <summary>
        /// Image bitmap
        /// </summary>
        public BitmapImage Image
        {
            get
            {
                return _img;
            }
        }

        /// <summary>
        /// Get image for resultional state
        /// </summary>
        /// <param name="resState"></param>
        /// <returns></returns>
        public static BitmapImage GetImage(ResultState resState)
        {
            System.Drawing.Bitmap src = null;

            // Any state outside the four named cases falls back to the information icon, the same
            // one used for None.
            switch (resState)
            {
                case ResultState.Error:
                    src = Properties.Resource.StatusAnnotations_Critical_16xLG_color;
                    break;
                case ResultState.None:
                    src = Properties.Resource.StatusAnnotations_Information_16xLG_color;
                    break;
                case ResultState.OK:
                    src = Properties.Resource.StatusAnnotations_Complete_and_ok_16xLG_color;
                    break;
                case ResultState.Warning:
                    src = Properties.Resource.StatusAnnotations_Warning_16xLG_color;
                    break;
                default:
                    src = Properties.Resource.StatusAnnotations_Information_16xLG_color;
                    break;
            }

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                // The System.Drawing bitmap is re-encoded as PNG into memory so WPF can decode it;
                // Position is reset so decoding starts at the first byte.
                src.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;

                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.StreamSource = ms;
                // OnLoad decodes the whole stream during EndInit, so the using block may dispose
                // the stream before the image is displayed.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it.
                bi.Freeze();

                return bi;
            }
        }
    }

    /// <summary>
    /// Connection check viewmodel class
    /// </summary>
    public class ConnectionCheckVM : ModelBase
    {
        private BitmapImage _resultImage = null;
        private string _resultText = null;
        private ConnectionSettings _settings = null;
        private ObservableCollection<ConnCheckMsgVM> _messages = null;
        /// <summary>
        /// The same object guards sub-result additions and is handed to WPF for synchronized access
        /// to Messages.
        /// </summary>
        private Object _lockObj = new Object();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="settings"></param>
        public ConnectionCheckVM(ConnectionSettings settings = null)
        {
            _settings = settings;
            _messages = new ObservableCollection<ConnCheckMsgVM>();
            // CollectionRegistering is raised when a binding registers a collection; the handler
            // enables synchronization only for this instance's Messages.
            BindingOperations.CollectionRegistering += BindingOperations_CollectionRegistering;
            if (_settings != null)
            {
                // When settings are supplied, the check starts inside the constructor, before any
                // view has taken this object as its DataContext.
                RunCheck();
            }
        }

        /// <summary>
        /// Result text
        /// </summary>
        public string ResultText
        {
            get { return _resultText; }
            set
            {
                if(_resultText != value)
                {
                    _resultText = value;
                    RaisePropertyChanged("ResultText");
                }
            }
        }

        /// <summary>
        /// Result image
        /// </summary>
        public BitmapImage ResultImage
        {
            get { return _resultImage; }
            set
            {
                if(_resultImage != value)
                {
                    _resultImage = value;
                    RaisePropertyChanged("ResultImage");
                }
            }
        }

        /// <summary>
        /// Connection settings
        /// </summary>
        public ConnectionSettings Settings
        {
            get { return _settings; }
            set
            {
                // Changing Settings does not rerun the check; RunCheck has to be called for that.
                if (_settings != value)
                {
                    _settings = value;
                    RaisePropertyChanged("Settings");
                }
            }
        }

        /// <summary>
        /// CHeck messages
        /// </summary>
        public ObservableCollection<ConnCheckMsgVM> Messages
        {
            get { return _messages; }
        }

        /// <summary>
        /// Close viewmodel
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// Dialog form loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void frmConnectionCheck_Load(object sender, EventArgs e)
        {

            RunCheck();
        }

        /// <summary>
        /// Run connection check
        /// </summary>
        public void RunCheck()
        {
            // Without settings nothing happens, and the earlier messages and result stay on
            // display.
            if (_settings != null)
            {
                // Clearing first means a repeated run lists only its own sub-results; ResultText
                // and ResultImage keep the previous values until the new end result arrives.
                Messages.Clear();
                // A new checker is created for each run, so the handlers attached here belong only
                // to that run.
                TwinCAT.IoT.MQTT.TcIoTConnectionCheck tcIotCheck = new TwinCAT.IoT.MQTT.TcIoTConnectionCheck();
                tcIotCheck.CheckSubResults += ConnCheck_CheckSubResults;
                tcIotCheck.CheckEndResult += ConnCheck_CheckEndResult;
                tcIotCheck.Check(_settings);
            }
        }

        /// <summary>
        /// Get result text for result state
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        private string GetResultText(ResultState state)
        {
            // Warning and OK both report that a connection can be made; only OK adds that it has
            // no errors, and None gives empty text.
            switch (state)
            {
                case ResultState.None:
                    return "";
                case ResultState.Warning:
                    return "Connection can be established.";
                case ResultState.Error:
                    return "Connection cannot be established.";
                case ResultState.OK:
                    return "Connection can be established without errors.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Sub results of check
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnCheck_CheckSubResults(object sender, CheckResultEventArgs e)
        {
            lock (_lockObj)
            {
                // This is the lock passed to EnableCollectionSynchronization, so WPF takes the
                // same lock while it reads the collection.
                _messages.Add(new ConnCheckMsgVM(e));
            }
        }

        /// <summary>
        /// Check ended
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnCheck_CheckEndResult(object sender, CheckEndResultEventArgs e)
        {
            // The text and the icon come from the same ResultState; for None that means empty text
            // with the information icon.
            ResultText = GetResultText(e.Result);
            ResultImage = ConnCheckMsgVM.GetImage(e.Result);
        }

        private void BindingOperations_CollectionRegistering(object sender, CollectionRegisteringEventArgs e)
        {
            
            // The check compares references, so other collections registered anywhere in the
            // application are left untouched.
            if (e.Collection == _messages)
            {
                BindingOperations.EnableCollectionSynchronization(_messages, _lockObj);
            }

            
        }
    }
}
