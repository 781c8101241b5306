/*
 * String values used as categories: parameter roles such as data type, negation and cycle time, an
 * output oversampling array, a single return type, and the data kinds string, boolean, image and
 * time.
 */
namespace TwinCAT.Measurement.Engine
{
    static class WBC_Category
    {
        public const string DATATYPE = "DataType";
        public const string NEGATION = "Negation";
        public const string COPYVALUE = "CopyValue";
        public const string PARAMETERCALLBACK = "ParameterCallback";
        public const string AUTOSIZEPARAMETER = "AutoSizeParameter";

        /// <summary>
        /// The value is spelled Cycletime with a lowercase t, unlike the constant name, and matches
        /// are made on that exact text.
        /// </summary>
        public const string CYCLETIMEPARAMETER = "Cycletime";


        //Module - OutPut
        public const string OVERSAMPLINGARRAY = "OversamplingArray";


        //OutPut - ReturnType
        public const string SINGLEARRAY = "Single";

        // DataType
        public const string STRING = "String";
        public const string BOOLEAN = "Boolean";

        public const string IMAGE = "Image";

        public const string TIME = "Time";

    }
}
