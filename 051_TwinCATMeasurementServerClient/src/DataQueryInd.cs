/*
 * A generic payload holds a single query object, and two closed forms exist for StoreDataQuery and
 * FeatureDataQuery. The new() constraint lets the parameterless constructor build a default query,
 * which the concrete classes' empty constructors reach implicitly through the base default
 * constructor.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    public abstract class DataQueryIndication<T> : PayloadContent where T : DataQuery, new()
	{
        [PropertyOrder(1)]
        public T Query
        {
            get;
            set;
        }
        public DataQueryIndication()
        {
            this.Query = new T();
        }
        public DataQueryIndication(T query)
        {
            this.Query = query;
        }

    }

    public class StoreDataQueryInd : DataQueryIndication<StoreDataQuery>
    {
        public StoreDataQueryInd()
        { }
        public StoreDataQueryInd(StoreDataQuery query) : base(query)
        { }
    }
    public class FeatureDataQueryInd : DataQueryIndication<FeatureDataQuery>
	{
		public FeatureDataQueryInd()
		{ }
		public FeatureDataQueryInd(FeatureDataQuery query) : base(query)
		{ }
	}
}
