namespace TwinCAT {

	/// <summary>
	/// Provides constant values for LightBus, Profibus, Ethernet, UDP devices etc.
	/// </summary>
	public enum DeviceGroup {
		/// <summary>
		/// undefined
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// LightBus
		/// </summary>
		Lightbus = 1,
		/// <summary>
		/// Profibus
		/// </summary>
		Profibus = 2,
		/// <summary>
		/// Interbus
		/// </summary>
		Interbus = 3,
		/// <summary>
		/// Can Open
		/// </summary>
		CANOpen = 4,
		/// <summary>
		/// Device Net interfac e
		/// </summary>
		DeviceNet = 5,
		/// <summary>
		/// SERCOS
		/// </summary>
		Sercos = 6,
		/// <summary>
		/// Ethernet (ADS Device, UDP, TCP etc)
		/// </summary>
		Ethernet = 7,
		/// <summary>
		/// Universal Serial Bus
		/// </summary>
		USB = 8,
		/// <summary>
		/// Privalix controllers (CX)
		/// </summary>
		Privalix = 9,
		/// <summary>
		/// Commucation 
		/// </summary>
		COM = 10,
		/// <summary>
		/// Serial
		/// </summary>
		Serial = 11,
		/// <summary>
		/// Profinet
		/// </summary>
		Profinet = 12,
		/// <summary>
		/// EtherCAT
		/// </summary>
		EtherCAT = 13,
		/// <summary>
		/// Used for emulator devices for example
		/// </summary>
		Misc = 14,
	}
}
