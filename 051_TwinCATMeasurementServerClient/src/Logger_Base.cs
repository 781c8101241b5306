namespace TwinCAT.Measurement.Server.Client
{
    using TwinCAT.Measurement.Server.Client.Attributes;
    using TwinCAT.Measurement.Server.Client.Serializer;

    /// <summary>
    /// Base Logger
    /// </summary>
    public abstract class Logger_Base:IPayloadContent
    {
        /// <summary>
        /// Multiple flags instead of Xml attributes
        /// </summary>
        [Usage(UsageType.Hide)]
        [Category(CategoryType.Flags)]
        [PropertyOrder(1)]
        public uint Flags { get; set; }

        /// <summary>
        /// Write begin and end at measurement end
        /// </summary>
        [Usage(UsageType.Show)]
        [Category(CategoryType.Timeout)]
        [PropertyOrder(2)]
        public uint Timeout { get; set; }

        /// <summary>
        /// Type of the logger
        /// </summary>
        [Usage(UsageType.Hide)]
        [Category(CategoryType.Type)]
        [PropertyOrder(3)]
        public uint Type { get; set; }


        /// <summary>
        /// External Time Type of the logger
        /// </summary>
        [Usage(UsageType.Hide)] 
        [PropertyOrder(4)]
        public uint ExternalTimeType { get; set; }

        /// <summary>
        /// Maximum number of pending synchronous cycles before copy to log file - 0 means no maximum
        /// </summary>
        [Usage(UsageType.Hide)]
        [PropertyOrder(5)]
        public uint MaxPendingCycles { get; set; }

        /// <summary>
        /// Status Interval of the logger in Cycles
        /// </summary>
        [Usage(UsageType.Hide)]
        [PropertyOrder(6)]
        public uint StatusInterval { get; set; }

        /// <summary>
        /// Contains the symbol information of the logger.
        /// </summary>
        [Usage(UsageType.Show)]
        [Category(CategoryType.Input)]
        [PropertyOrder(7)]
        public PayloadCollection<Symbol> Symbols { get; set; }

        /// <summary>
        /// Additional settings of the logger.
        /// </summary>
        [Usage(UsageType.Hide)]
        [PropertyOrder(8)]
        public PayloadCollection<Property> Properties { get; set; }




        /// <summary>
        /// Initializes a new instance of the <see cref="Logger_Base"/> class.
        /// </summary>
        public Logger_Base ()
        {
            // The collections are created here, before any derived constructor body runs.
            // Subclasses can therefore add entries or replace them without checking for null.
            this.Symbols = new PayloadCollection<Symbol>();
            this.Properties = new PayloadCollection<Property>();
            // Type defaults to 1 for every logger. Derived classes that need another type must
            // assign it in their own constructor, which runs after this one.
            this.Type = 1;
            // This is the largest value a uint can hold, 4294967295. The doc reserves 0 to mean no
            // maximum, so the default is a finite limit that is practically never reached.
            this.MaxPendingCycles = uint.MaxValue;
            // Per its doc, this interval is counted in cycles. With the default, status is
            // reported once every 1000 cycles.
            this.StatusInterval = 1000;

        }


        /// <summary>
        /// Serialize this instance.
        /// </summary>
        /// <returns>The byte array containing the serialized data.</returns>
        public byte[] Serialize()
        {
            // Serialization reads the property values at the moment of the call, so changes made
            // after construction are included in the bytes sent to the server.
            var serializer = SerializerFactory.Create(SerializerType.Bin);
            return serializer.SerializeBinary(this, null);
        }
    }
}
