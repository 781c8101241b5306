/*
 * String constants for attribute keys and element names. WBC_Hierarchy holds element and property
 * names, and WBC holds keys that, apart from the two display range entries, carry the WBC_ prefix.
 */
namespace TwinCAT.Measurement.Engine
{
    static class WBC_Hierarchy
    {
        /// <summary>
        /// Equals the root of the WBC_ prefix used by the key values in the WBC class.
        /// </summary>
        public const string WBC = "WBC";


        //Module - Output - OversamplingArray
        public const string DATAAREADYNAMIC = "DynamicDataArea";


        public const string PROPERTIES = "Properties";
        public const string DISPLAYNAME = "DisplayName";
        public const string PROPERTY = "Property";
        public const string NAME = "Name";
        public const string VALUE = "Value";
    }
    static class WBC
    {
        //Symbol
        public const string RETURNTYPE = "WBC_ReturnType";

        /// <summary>
        /// The valid alternatives for this key are the constants in WBC_Usage.
        /// </summary>
        public const string USAGE = "WBC_Usage";
        /// <summary>
        /// The WBC_Category class shares this key's string as its name.
        /// </summary>
        public const string CATEGORY = "WBC_Category";
        public const string RELATED = "WBC_Related";

        public const string DESCRIPTION = "WBC_Description";

        public const string NEEDDISCONNECT = "WBC_NeedDisconnect";

        public const string EXCLUSIVEMAPPING = "WBC_ExclusiveMapping";

        public const string EFFECTEDBYPARAMETER = "WBC_EffectedByParameter";

        public const string SCOPERELATED = "WBC_ScopeRelated";

        public const string SCOPERELATEDMETHODS = "WBC_ScopeRelatedMethods";

        public const string EVENTTYPE = "WBC_Eventtype";

        public const string LINKINFO = "WBC_LinkInfo";

        public const string USEASLINKVARIABLE = "WBC_UseAsLinkVariable";


        public const string REFERENCEDDETAILEDANALYSISVARIABLE = "WBC_ReferencedDetailedAnalysisVariable";
        public const string DETAILEDANALYSISVARIABLE = "WBC_DetailedAnalysisVariable";

        public const string AUTOASSIGNLINKNAME = "WBC_AutoAssignLinkName";

        public const string GALLERY = "WBC_Gallery"; // value is URL to Gallery Info

        public const string DYNAMICDATAAREA = "WBC_DynamicDataArea"; // obsolete

        #region  used for dynamic data

        public const string DISPLAYPREFIX = "WBC_DisplayPrefix";

        public const string SIZERELATIONPARAMETER = "WBC_SizeRelationParameter";

        public const string SIZEFACTOR = "WBC_SizeFactor";

        public const string ADDITIONALSIZE = "WBC_AdditionalSize";

        #endregion

        //DisplayBufferColor

        public const string DISPLAYCOLOR = "WBC_DisplayColor";

        /// <summary>
        /// Its values are spelled as in WBC_ValueAccess, which match the ValueAccess enum members
        /// Normal and ReadOnWrite.
        /// </summary>
        public const string VALUEACCESS = "WBC_ValueAccess";

        //module
        public const string OVER_SAMPLING_CATEGORY = "WBC_OversamplingCategory";
        public const string USE_OVERSAMPLING_PARAMETER = "WBC_OversamplingParameter";

        public const string RUNTIMECHANGE = "WBC_RuntimeChange"; 



        /// <summary>
        /// Shares its constant name with WBC_Hierarchy.DISPLAYNAME but has a different value,
        /// carrying the WBC_ prefix.
        /// </summary>
        public const string DISPLAYNAME = "WBC_DisplayName";


        /// <summary>
        /// Unlike the other keys here, these two values lack the WBC_ prefix, so a search for that
        /// prefix will not find them.
        /// </summary>
        public const string DISPLAY_MIN_VALUE = "DisplayMinValue";
        public const string DISPLAY_MAX_VALUE = "DisplayMaxValue";
    }
}
