namespace EtherCAT
{
    enum Ec : int    /* Constant*/
    {
        /// <summary>
        /// Both constants share the value 0xFFFF, so they cannot be told apart by value.
        /// </summary>
        AmsPortMaster = 0x0ffff,     // Standard AMS port number of the EtherCAT Master 
        MaxSlaves = 0x0ffff,       // maximum slave list length       
    }
}
