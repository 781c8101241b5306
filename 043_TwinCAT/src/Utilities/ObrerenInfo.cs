/*
 * Holds three strings passed to the constructor, an id, a namespace and a type, as read-only
 * values, with a plain list type for grouping them. Nothing is validated, so null values are kept
 * as given.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT.Utilities
{
    public class ObrerenInfo
    {
        string _id;
        string _namespace;
        string _dataType;

        public ObrerenInfo(string id, string nmSpace, string type)
        {
            this._id = id;
            this._namespace = nmSpace;
            this._dataType = type;
        }

        public string Id
        {
            get
            {
                return _id;
            }
        }

        public string Namespace
        {
            get
            {
                return _namespace;
            }
        }

        public string Type
        {
            get
            {
                return _dataType;
            }
        }
    }
    

    public class ObrerenInfoCollection : List<ObrerenInfo>
    {
    }
}
