/*
 * Wraps a TwinCAT module description (ITcModuleInfo) in an IModuleInfo view and reports module
 * errors through an immutable status struct. The constructor copies the display name, hidden flag,
 * description and class factory id, then derives a library id from them, so its order of steps
 * matters. Other properties either read through to the wrapped object or are computed lazily and
 * cached in nullable or null fields. Disposing clears the wrapped object, after which every
 * pass-through property fails while the values copied in the constructor stay readable.
 */
namespace TwinCAT.Measurement.Engine
{
    using System;
    using System.Linq;
    using System.Text;
    using System.IO;
    using Privalix.TwinCAT.TypeSystem;
    using TwinCAT.Measurement.Engine.Config.Helper;
    using System.Security.Cryptography;

    public struct ModuleErrorInfo
    {
        public ModuleErrorInfo(ModuleError status, int lastErrorCode, string lastErrorMessage)
        {
            Status = status;
            LastErrorCode = lastErrorCode;
            LastErrorMessage = lastErrorMessage;
        }

        public ModuleError Status { get; }
        public int LastErrorCode { get; }
        public string LastErrorMessage { get; }

        /// <summary>
        /// True only when Status equals ModuleError.None; the error code and message are not
        /// consulted.
        /// </summary>
        public bool IsOk()
        {
            return (Status == ModuleError.None);
        }
    }

    internal class ModuleInfo : IModuleInfo, IDisposable
    {
        String _HelpString;
        bool? _IsLambda;
        LambdaState? _LambdaState;

        internal ModuleInfo(ITcModuleInfo iModInfo)
        {
            this.Raw = iModInfo;
            this.DisplayName = GetDisplayName(iModInfo);
            // A module counts as hidden if the raw info says so or if Constants.ClassId.IsObsolete
            // reports its class id as obsolete.
            this.IsHidden = this.Raw.IsHidden || TwinCAT.Measurement.Engine.Definition.Constants.ClassId.IsObsolete(this.Raw.Clsid);

            // The property names are matched case-sensitively; if a name repeats, the last value
            // wins.
            foreach (var item in this.Raw.Properties)
            {
                if (item.Name == "Description")
                {
                    this.Description = item.Value;
                }
                else if (item.Name == "ClassFactoryId")
                {
                    this.ClassFactoryId = item.Value;
                }
            }

            // Must run after the loop above, because CreateLibId reads ClassFactoryId; called
            // earlier, it would always fall back to Clsid.
            this.LibraryId = CreateLibId();


        }

        /// <summary>
        /// Falls back to the raw Name when the display text is null or empty.
        /// </summary>
        private static string GetDisplayName(ITcModuleInfo raw)
        {

            string displayName = raw.DisplayName?.Text;
            if (string.IsNullOrEmpty(displayName))
            {
                return raw.Name;
            }
            else
            {
                return displayName;
            }
        }

        /// <summary>
        /// Needs both a class factory id and a class factory version; otherwise the library id is
        /// just the class id. The lowercased id is hashed with MD5, whose 16 bytes are XORed one by
        /// one into the 16 class id bytes, so a hash byte 0x0F over a class id byte 0xF0 gives
        /// 0xFF.
        /// </summary>
        private Guid CreateLibId()
        {
            if (ClassFactoryId != null && Raw.ClassFactoryVersion != null)
            {
                byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(this.ClassFactoryId.ToLower()));
                byte[] classId = this.Clsid.ToByteArray();

                for (int x = 0; x < 16; x++)
                {
                    classId[x] = (byte)(hash[x] ^ classId[x]);
                }

                return new Guid(classId);
            }

            return this.Clsid;
        }


        internal ITcModuleInfo Raw { get; private set; }

        public string ClassFactory
        {
            get { return this.Raw.ClassFactory; }
        }
        public Guid Clsid
        {
            get { return this.Raw.Clsid; }
        }       
        public Guid ConfigId
        {
            get { return this.Raw.ConfigId; }
        }

        /// <summary>
        /// Any exception from reading GroupInfo is swallowed and reported as null.
        /// </summary>
        public ITcGroupInfo Group
        {
            get 
            {
                try
                {
                    return this.Raw.GroupInfo;
                }catch 
                {
                   return null;
                }
            }
        }

        /// <summary>
        /// Modules without a group fall back to the class factory name; Group is read twice here.
        /// </summary>
        public string GroupName
        {
            get
            {
                if (Group == null)
                    return this.ClassFactory;
                return Group.DisplayName;
            }
        }

        public Guid Guid
        {
            get { return this.Raw.Guid; }
        }

        public bool IsHidden { get; }

        public string Name
        {
            get { return this.Raw.Name; }
        }
        public string Path
        {
            get { return this.Raw.Path; }
        }
        public ITcPropertyCollection Properties
        {
            get { return this.Raw.Properties; }
        }

        public string TcSmClass
        {
            get { return this.Raw.TcSmClass; }
        }
        public string Description { get; }
        public string DisplayName { get; }
        /// <summary>
        /// Built once and cached; for example, a start path "X" and a cleaned display name "MyAlg"
        /// give "X_Alg_MyAlg".
        /// </summary>
        public string HelpString
        {
            get
            {
                if (this._HelpString == null)
                {
                    String startPath = TwinCAT.Measurement.Engine.Definition.Constants.ClassFactory.GetHelpString(this.ClassFactory);
                    String relativePath = StringExtension.RemoveSpecialCharacters(DisplayName);

                    _HelpString = startPath + "_Alg_" + relativePath;
                }
                return _HelpString;
            }
        }
        public string ClassFactoryId { get; }


        public Guid LibraryId
        {
            get;
        }


        /// <summary>
        /// A Testing or Release lambda state is enough; otherwise the CodeGenerationId property
        /// must parse as a Guid equal to one fixed Guid, and a missing or unparseable value means
        /// false.
        /// </summary>
        public bool IsLambda
        {
            get
            {
                if (!_IsLambda.HasValue)
                {
                    if (LambdaState != LambdaState.None)
                    {
                        _IsLambda = true;
                    }
                    else
                    {
                        _IsLambda = false;
                        ITcProperty temp = this.Properties.FirstOrDefault(p => p.Name == "CodeGenerationId");

                        Guid id;
                        if (temp != null && Guid.TryParse(temp.Value, out id))
                        {
                            _IsLambda = id.Equals(Guid.Parse("35CFD307-6B82-4936-91E9-000000000003"));
                        }
                    }
                }
                return _IsLambda.Value;
            }
        }



        /// <summary>
        /// Only the exact values "Testing" and "Release" of AnalyticsLambdaState are recognised; a
        /// missing property or any other value stays None.
        /// </summary>
        public LambdaState LambdaState
        {
            get
            {
                if (!_LambdaState.HasValue)
                {
                    _LambdaState = global::TwinCAT.Measurement.Engine.LambdaState.None;

                    ITcProperty temp = this.Properties.FirstOrDefault(p => p.Name == "AnalyticsLambdaState");
                    if (temp != null)
                    {
                        if (temp.Value == "Testing")
                        {
                            _LambdaState = global::TwinCAT.Measurement.Engine.LambdaState.Testing;
                        }
                        else if (temp.Value == "Release")
                        {
                            _LambdaState = global::TwinCAT.Measurement.Engine.LambdaState.Release;
                        }
                    }

                }
                return _LambdaState.Value;
            }
        }

        /// <summary>
        /// A case-sensitive substring test on the group name, which may be the class factory name
        /// when no group exists.
        /// </summary>
        public bool IsVisualizationOnly
        {
            get
            {
                return (string.IsNullOrEmpty(GroupName) == false && GroupName.Contains("Visualization Only"));
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against two class factory names.
        /// </summary>
        public bool IsHelperModule
        {
            get
            {
                return (ClassFactory == "TcCMAdapter" || ClassFactory == "TcMultiArray");
            }
        }


        
        /// <summary>
        /// Only the presence of the AnalyticsWorkbenchSupport property counts, not its value.
        /// </summary>
        public bool HasAnalyticsWorkbenchSupport
        {
            get
            {
                return (this.Properties != null && this.Properties.LookupItemByName("AnalyticsWorkbenchSupport", true) != null);
            }
        }


        #region IDisposable

        protected bool disposed;

        public bool Disposed
        {
            get
            {
                return this.disposed;
            }
        }

        /// <summary>
        /// Only an explicit Dispose clears Raw; the finalizer path just marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed == false)
            {
                if (disposing)
                {
                    this.Raw = null;

                }
            }

            this.disposed = true;
        }

        ~ModuleInfo()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion



    }
}
