namespace EtherCAT
{
    ///<summary>
    /// EtherCAT Master
    ///</summary>
    enum EcAdsIdxGrpEcat : int
    {
        /// <summary>
        /// Index groups for SoE access and for reading the last SoE error.
        /// </summary>
        Soe = 0xF420,

        SoeLasterror = 0xF421
    }

}
