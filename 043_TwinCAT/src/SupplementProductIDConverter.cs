/*
 * Maps supplement product identifiers to display names. ToProductName with an enum value picks a
 * fixed string in a switch, while the int overload casts to the enum and delegates. Both overloads
 * therefore share one table and throw the same exception for values that have no case.
 */
using System;
using TwinCAT.Privalix;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT
{
	/// <summary>
	/// Holds no fields, so every instance returns the same names and instances can be shared or
	/// created per call.
	/// </summary>
	public class SupplementProductIDConverter
	{
		/// <param name="id"></param>
		/// <returns></returns>
		public string ToProductName(SupplementProductID id)
		{
			// Each case returns a string literal; a value not listed, including an integer that
			// matches no enum member, falls through to default and throws.
			switch (id)
			{
				// Names mostly follow the pattern "TwinCAT " plus the member name with underscores
				// replaced by spaces, e.g. OPC_UA_Server_CE gives "TwinCAT OPC UA Server CE".
				case SupplementProductID.OPC_Server:
					return "TwinCAT OPC Server";
				case SupplementProductID.OPC_Server_CE:
					return "TwinCAT OPC Server CE";
				case SupplementProductID.OPC_UA_Server:
					return "TwinCAT OPC UA Server";
				case SupplementProductID.OPC_UA_Server_CE:
					return "TwinCAT OPC UA Server CE";
				case SupplementProductID.PackAL:
					return "TwinCAT PackAL";
				case SupplementProductID.PLC_Building_Automation:
					return "TwinCAT PLC Building Automation";
				case SupplementProductID.PLC_Building_Automation_DALI:
					return "TwinCAT PLC Building Automation DALI";
				case SupplementProductID.PLC_Controller_Toolbox:
					return "TwinCAT PLC Controller Toolbox";
				case SupplementProductID.PLC_HMI:
					return "TwinCAT PLC HMI";
				case SupplementProductID.PLC_HMI_CE:
					return "TwinCAT PLC HMI CE";
				case SupplementProductID.PLC_HMI_Web:
					return "TwinCAT PLC HMI Web";
				case SupplementProductID.PLC_Hydraulic_Positioning:
					return "TwinCAT PLC Hydraulic Positioning";
				// Underscores inside protocol numbers also become spaces, so
				// PLC_IEC_60870_5_101_Master yields "TwinCAT PLC IEC 60870 5 101 Master".
				case SupplementProductID.PLC_IEC_60870_5_101_Master:
					return "TwinCAT PLC IEC 60870 5 101 Master";
				case SupplementProductID.PLC_IEC_60870_5_101_Slave:
					return "TwinCAT PLC IEC 60870 5 101 Slave";
				case SupplementProductID.PLC_IEC_60870_5_102_Master:
					return "TwinCAT PLC IEC 60870 5 102 Master";
				case SupplementProductID.PLC_IEC_60870_5_103_Master:
					return "TwinCAT PLC IEC 60870 5 103 Master";
				case SupplementProductID.PLC_IEC_60870_5_104_Master:
					return "TwinCAT PLC IEC 60870 5 104 Master";
				case SupplementProductID.PLC_IEC_60870_5_104_Master_CE:
					return "TwinCAT PLC IEC 60870 5 104 Master CE";
				case SupplementProductID.PLC_IEC_60870_5_104_Slave:
					return "TwinCAT PLC IEC 60870 5 104 Slave";
				case SupplementProductID.PLC_IEC_60870_5_104_Slave_CE:
					return "TwinCAT PLC IEC 60870 5 104 Slave CE";
				case SupplementProductID.PLC_M_Bus:
					return "TwinCAT PLC M Bus";
				case SupplementProductID.PLC_Modbus_RTU:
					return "TwinCAT PLC Modbus RTU";
				case SupplementProductID.PLC_Motion_Control_XFC:
					return "TwinCAT PLC Motion control XFC";
				case SupplementProductID.PLC_Remote_Synchronisation:
					return "TwinCAT PLC Remote Synchronisation";
				case SupplementProductID.PLC_Serial_Comm_EnOcean:
					return "TwinCAT PLC Serial Comm EnOcean";
				case SupplementProductID.PLC_Serial_Communication:
					return "TwinCAT PLC Serial Communication";
				case SupplementProductID.PLC_Serial_Comm_3964R_RK512:
					return "TwinCAT PLC Serial Comm 3964R RK512";
				case SupplementProductID.PLC_Temperature_Controller:
					return "TwinCAT PLC Temperature Controller";
				case SupplementProductID.Profinet_IO_Controller_Master:
					return "TwinCAT Profinet IO Controller Master";
				case SupplementProductID.Profinet_IO_Device_Slave_CE:
					return "TwinCAT Profinet IO Device Slave CE";
				case SupplementProductID.Scope2:
					return "TwinCAT Scope2";
				case SupplementProductID.Simulation_Manager:
					return "TwinCAT Simulation Manager";
				case SupplementProductID.SMS_SMTP_Server:
					return "TwinCAT SMS SMTP Server";
				case SupplementProductID.SMS_SMTP_Server_CE:
					return "TwinCAT SMS SMTP Server CE";
				case SupplementProductID.TCP_IP_Server:
					return "TwinCAT TCP IP Server";
				case SupplementProductID.TCP_IP_Server_CE:
					return "TwinCAT TCP IP Server CE";
				case SupplementProductID.Valve_Diagram_Editor:
					return "TwinCAT Valve Diagram Editor";
				case SupplementProductID.Virtual_Serial_COM_Driver:
					return "TwinCAT Virtual Serial COM Driver";
				// Here the text leaves XML out of the member name, giving "TwinCAT Data Server";
				// the CE member below does the same.
				case SupplementProductID.XML_Data_Server:
					return "TwinCAT Data Server";
				case SupplementProductID.XML_Data_Server_CE:
					return "TwinCAT Data Server CE";
				case SupplementProductID.Management_Server:
					return "TwinCAT Management Server";
				// The exception names "id" as the parameter even when reached through the int
				// overload.
				default:
					throw new ArgumentOutOfRangeException(nameof(id));
			}
		}

		/// <param name="productID"></param>
		/// <returns></returns>
		public string ToProductName(int productID)
		{
			// The cast accepts any int without checking it against the defined members, so an
			// unmatched value reaches the default branch and throws ArgumentOutOfRangeException.
			return ToProductName((SupplementProductID)productID);
		}
	} // class
}
