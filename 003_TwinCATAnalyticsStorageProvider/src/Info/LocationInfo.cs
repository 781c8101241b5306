/*
 * Holds an ID with an address and coordinates, and Columns lists the field names in a fixed order.
 * The parameterless constructor uses ID -1 with an empty address and zero coordinates.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public class LocationInfo
    {
        public static string[] Columns = new string[] { "ID", "Latitude", "Longitude", "Address" };

        /// <summary>
        /// Chains to the ID-only constructor for the defaults, then overwrites them. ID cannot
        /// change after construction.
        /// </summary>
        public LocationInfo(long id, string address, double latitude, double longitude) : this(id)
        {
            ID = id;
            Address = address;
            Latitude = latitude;
            Longitude = longitude;
        }
        public LocationInfo(long id)
        {
            ID = id;
            Address = String.Empty;
            Latitude = 0;
            Longitude = 0;
        }

        public LocationInfo() : this(-1)
        {
        }

        #region Properties
        public long ID { get; }
        public string Address { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        #endregion
    }
}
