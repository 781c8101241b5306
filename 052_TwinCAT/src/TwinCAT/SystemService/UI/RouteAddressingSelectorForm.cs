/*
 * Lets the user choose how routes to a target are addressed, by host name or IP address, and
 * whether they are static or temporary. The choices live in two pairs of radio buttons that the
 * Addressing and Persistance properties read and write. Stored user-level values are loaded in the
 * constructor when a property service exists. They are written back in OnClosed only when the
 * dialog ends with OK or Yes. The Routes property holds the routes concerned and shows them in a
 * label.
 */
using System;
using System.Windows.Forms;
using TwinCAT.Ads;
using TwinCAT.Persistence;

namespace TwinCAT.SystemService.UI
{
    public partial class RouteAddressingSelectorForm : SystemServiceBaseForm
    {
        #region
        private IRouteInfo _targetContext;

        /// <summary>
        /// Keys under which the two choices are stored at user level, as enum names.
        /// </summary>
        private const string ADDRESSING_PROP = "RouteAddressingSelectorForm.RouteAddressing";
        private const string PERSISTENCE_PROP = "RouteAddressingSelectorForm.RoutePersistence";

        /// <summary>
        /// Never null after the constructor, because the Routes setter replaces null with an empty
        /// collection.
        /// </summary>
        private RouteTargetCollection _routes;
        #endregion

        /// <summary>
        /// C'tor for local connection
        /// </summary>
        public RouteAddressingSelectorForm()
            : this(RouteTarget.Local)
        {
        }

        /// <summary>
        /// c'tor
        /// </summary>
        /// <param name="context">The target context of the routes</param>
        public RouteAddressingSelectorForm(IRouteInfo context)
        {
            this._targetContext = context;
            // InitializeComponent must run first, since loadParameters, Routes and Addressing all
            // write to controls it creates.
            InitializeComponent();

            if (propertyService != null)
            {
                loadParameters();
            }
            this.Routes = new RouteTargetCollection();

            this.Addressing = RouteAddressingType.HostName;

            // The message shows the target context's name, formatted for the current culture.
            lblMessage.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Properties.Resources.SystemServiceClass_AddRemoteUI_Message, this._targetContext.Name);
        }

        private void loadParameters()
        {
            // Throws PlugInNotFoundException when no property service is available; the
            // constructor only calls this method when one exists.
            if (propertyService == null)
            {
                throw new TwinCAT.Utilities.PlugInNotFoundException(typeof(IPersistentPropertyService), "RouteAddressingSelectorForm");
            }

            string addressingString;
            // Values are parsed from the enum names written by saveParameters; for example, a
            // stored "Temporary" checks the temporary button. A missing key leaves the current
            // radio state untouched.
            if (propertyService.TryGetValue(PropertyType.UserLevel, ADDRESSING_PROP, out addressingString))
            {
                RouteAddressingType addressing = RouteAddressingType.IPAddress;
                Enum.TryParse<RouteAddressingType>(addressingString, out addressing);
                this.Addressing = addressing;
            }

            string persistenceString;
            if (propertyService.TryGetValue(PropertyType.UserLevel, PERSISTENCE_PROP, out persistenceString))
            {
                RoutePersistanceType persistance = RoutePersistanceType.Static;
                Enum.TryParse<RoutePersistanceType>(persistenceString, out persistance);
                this.Persistance = persistance;
            }
        }

        private void saveParameters()
        {
            if (propertyService == null)
            {
                throw new TwinCAT.Utilities.PlugInNotFoundException(typeof(IPersistentPropertyService), "RouteAddressingSelectorForm");
            }

            // Stores enum names via ToString, the form that loadParameters parses back.
            propertyService.SetProperty(PropertyType.UserLevel, PERSISTENCE_PROP, this.Persistance.ToString());
            propertyService.SetProperty(PropertyType.UserLevel, ADDRESSING_PROP, this.Addressing.ToString());
        }

        /// <summary>
        /// Handles form closed
        /// </summary>
        /// <param name="e">empty</param>
        protected override void OnClosed(EventArgs e)
        {
            // Closing with No, which btnNo sets, or with any other result discards the choices.
            if ((this.DialogResult == DialogResult.OK || this.DialogResult == DialogResult.Yes) && propertyService != null)
            {
                this.saveParameters();
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Gets or sets the addressing mode
        /// </summary>
        public RouteAddressingType Addressing
        {
            get
            {
                // Returns HostName when its button is checked; otherwise IPAddress, including when
                // neither button is checked.
                if (this.rBHostName.Checked)
                {
                    return RouteAddressingType.HostName;
                }
                else
                {
                    return RouteAddressingType.IPAddress;
                }
            }
            set
            {
                // Only IPAddress checks rBIP; every other value checks the host name button. Both
                // buttons sit in groupBox1, so checking one unchecks the other.
                if (value == RouteAddressingType.IPAddress)
                {
                    this.rBIP.Checked = true;
                }
                else
                {
                    this.rBHostName.Checked = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Persistence mode
        /// </summary>
        public RoutePersistanceType Persistance
        {
            get
            {
                // Returns Static only when rbStatic is checked; any other state reads as
                // Temporary. The setter likewise maps every value other than Static to
                // rbTemporary.
                if (this.rbStatic.Checked)
                {
                    return RoutePersistanceType.Static;
                }
                else
                {
                    return RoutePersistanceType.Temporary;
                }
            }
            set
            {
                if (value == RoutePersistanceType.Static)
                {
                    this.rbStatic.Checked = true;
                }
                else
                {
                    this.rbTemporary.Checked = true;
                }
            }
        }

        /// <summary>
        /// returns all selected routes
        /// </summary>
        public RouteTargetCollection Routes
        {
            get
            {
                return _routes;
            }
            set
            {
                // Null is replaced by an empty collection, so the getter always returns a
                // collection.
                if (value != null)
                {
                    _routes = value;
                }
                else
                {
                    _routes = new RouteTargetCollection(); ;
                }
                // The label shows the collection's ToString text and is refreshed on every
                // assignment.
                this.lblRoutes.Text = _routes.ToString();
            }
        }
    }
}
