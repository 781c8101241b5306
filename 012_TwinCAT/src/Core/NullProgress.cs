/*
 * A progress provider that discards all progress. Percentages and scaled values read as 0, the
 * ranges read as 0 to 100, and Init, Reset, Show, Hide and every setter but Status do nothing. The
 * one live path is Status: written text goes to the first IProgressProvider service found through
 * the optional service container, which is looked up once and cached. Both GetSubProgress
 * overloads return new NullProgress objects carrying the same container, so status text from
 * nested steps still reaches that provider.
 */
namespace TwinCAT.Core
{
    using System;
    using System.Collections.Generic;
    using TwinCAT.PlugInFramework;

    /// <summary>
    /// Progress without any action. This can be used as 
    /// a dummy progress provider. 
    /// </summary>
    public class NullProgress : IProgressIndicator
    {
        IServiceContainer _serviceProvider;

        public NullProgress(IServiceContainer serviceProvider)
        {
            this._serviceProvider = serviceProvider;
        }

        public NullProgress()
        {
        }

        /// <summary>
        /// Cleared after the first lookup attempt, so a lookup that finds nothing is not retried.
        /// </summary>
        bool lookupOutputWindow = true;
        IProgressProvider _outputWindow = null;
        static NullProgress s_singleton = null;

        /// <summary>
        /// Lazily created shared instance without a service container, so its Status setter
        /// forwards nothing.
        /// </summary>
        public static NullProgress Create
        {
            get
            {
                if (s_singleton == null)
                {
                    s_singleton = new NullProgress();
                }
                return s_singleton;
            }
        }

        public IProgressProvider OutputWindow
        {
            get
            {
                if (this._serviceProvider == null)
                    lookupOutputWindow = false;
                // Only one lookup is made per instance. If no service is registered, OutputWindow
                // stays null and later Status writes are dropped.
                if (lookupOutputWindow && this._outputWindow == null && this._serviceProvider != null)
                {
                    lookupOutputWindow = false;
                    IList<IPlugIn> instances = _serviceProvider.LookupServices(typeof(IProgressProvider));
                    if (instances != null && instances.Count > 0)
                    {
                        this._outputWindow = (IProgressProvider)instances[0];
                    }
                }
                return this._outputWindow;
            }
        }

        #region IProgressProvider Members

        public IProgressProvider GetSubProgress(double percentage)
        {
            // The percentage is ignored. The child shares this instance's container, so its status
            // text also reaches the output window.
            return new NullProgress( this._serviceProvider);
        }

        public IProgressProvider GetSubProgress(double startPercentage, double endPercentage)
        {
            return new NullProgress(this._serviceProvider);
        }

        public void Init(double startValue, double stopValue)
        {
        }

        public void Reset()
        {
        }

        public string Status
        {
            get
            {
                // Reads never return what was written; the text only flows out through
                // OutputWindow.
                return string.Empty;
            }
            set
            {
                if (this.OutputWindow != null)
                    this.OutputWindow.Status = value;
            }
        }

        public double ScaledProgress
        {
            get
            {
                return 0;
            }
            set
            { }
        }

        public double ProgressPercentage
        {
            get
            {
                return 0;
            }
            set
            { }
        }

        public double StartValue
        {
            get { return 0; }
        }

        public double EndValue
        {
            get { return 100; }
        }

        public double StartPercentage
        {
            get { return 0; }
        }

        public double EndPercentage
        {
            get { return 100; }
        }

        #endregion

        #region INonModalIndicator Members

        public void Show(bool immediately)
        {
        }

        public void Hide(bool immediatly)
        {
        }

        public bool IsUsed
        {
            get { return false; }
        }

        #endregion

        #region IProgressProvider Members

        /// <summary>
        /// Zero tells callers that no share of this progress remains to hand out.
        /// </summary>
        public double AvailableSubProgressPercentage
        {
            get { return 0; }
        }

        public IProgressProvider GetAvailableSubProgress()
        {
            return new NullProgress();
        }

        #endregion


        public void ProgressFinalize()
        {
        }

        public void SetProgress(double percentage, string status)
        {
        }

        public void SetProgressScaled(double scaled, string status)
        {
        }
    }
}
