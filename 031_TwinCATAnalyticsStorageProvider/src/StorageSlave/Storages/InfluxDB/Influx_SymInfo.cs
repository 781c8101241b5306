using TwinCAT.Analytics.StorageProvider.Info;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.InfluxDB
{
    /// <summary>
    /// Defines the <see cref="Influx_SymInfo" />.
    /// </summary>
    public class Influx_SymInfo : ExtraSymbolInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Influx_SymInfo"/> class.
        /// </summary>
        /// <param name="tagList">Tag list.</param>
        public Influx_SymInfo(List<string> tagList) 
        {
            // The list is stored by reference, so later changes to the caller's list show up here.
            this.TagList = tagList;
        }

        /// <summary>
        /// Gets or sets the  StorageType.
        /// </summary>
        protected override string _StorageType { get => "Influx"; set { } }
        /// <summary>
        /// Gets or sets the TagList.
        /// </summary>
        public List<string> TagList { get ; set ; }

    }

}
