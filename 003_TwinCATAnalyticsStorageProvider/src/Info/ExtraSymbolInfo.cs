/*
 * Abstract base whose identity is a storage type string that each derived class supplies.
 * Equality, hash code and text all use only that value, so two instances with the same string
 * compare equal even when they are of different derived classes.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public abstract class ExtraSymbolInfo : IDisposable
    {
        #region Constructor

        public ExtraSymbolInfo()
        {
        }

        #endregion Constructor

        #region protected parameter

        protected abstract string _StorageType { get; set; }

        #endregion protected parameter

        #region public properties

        public string StorageType => _StorageType;

        #endregion public properties

        #region public mehtods

        public override string ToString()
        {
            return "ExtraSymbolInfo_" + StorageType;
        }

        /// <summary>
        /// Routes through the virtual Equal, so a derived class can widen the comparison without
        /// overriding Equals itself.
        /// </summary>
        public override bool Equals(Object obj)
        {
            return Equal(obj);
        }

        public virtual bool Equal(Object obj)
        {
            if (obj == null || !(obj is ExtraSymbolInfo))
                return false;
            else
            {
                return this.Equal((ExtraSymbolInfo)obj);
            }
        }
        protected bool Equal(ExtraSymbolInfo extraSymInfo)
        {
            return extraSymInfo.StorageType == StorageType;
        }

        public override int GetHashCode()
        {
            return StorageType.GetHashCode();
        }

        public virtual void Dispose()
        {
            dispose();
        }
        #endregion public mehtods

        /// <summary>
        /// Clears the storage type through the derived setter, which changes the hash code of any
        /// instance already held in a hashed collection.
        /// </summary>
        protected void dispose()
        {
            _StorageType = String.Empty;
        }
    }
}
