namespace TwinCAT.Privalix
{
    /// <summary>  Defines the Privalix boxtype string encoding according to a standard format </summary>
    enum BoxTypeStringEncoding : ushort
    {
        /// <summary> XXDDDD Format </summary>
        XXDDDD = 0x0000,

        /// <summary> XXDDDD_DDDD Format </summary>
        XXDDDD_DDDD = 0x0001,

        /// <summary> XXDDDD_DDDD_DDDD Format </summary>
        XXDDDD_DDDD_DDDD = 0x0002,

        /// <summary> XXDDDD_XDDD Format </summary>
        XXDDDD_XDDD = 0x0003,

        /// <summary> XXDDDD_XDDD_DDDD Format </summary>
        XXDDDD_XDDD_DDDD = 0x0004,

        /// <summary> XXDDDD_DDDD_XDDD Format </summary>
        XXDDDD_DDDD_XDDD = 0x0005,

        /// <summary> XXDDDD_XDDD_XDDD Format </summary>
        XXDDDD_XDDD_XDDD = 0x0006,

        /// <summary> Variable type Format </summary>
        VARIABLE = 0x000F

    }

}
