/*
 * Abstract ValueParser of T that keeps the array descriptors passed at construction plus an
 * element parser for Y, which only derived classes assign.
 */
using System.Collections.Generic;

namespace TwinCAT.Measurement.Server.Client
{
    public abstract class ArrayValueParser<T, Y> : ValueParser<T>
    {
        IEnumerable<ArrayInfo> _arrayInfos;
        ValueParser<Y> _baseParser;

        public ArrayValueParser(IEnumerable<ArrayInfo> arrayInfos)
        {
            _arrayInfos = arrayInfos;
        }

        public IEnumerable<ArrayInfo> ArrayInfos { get => _arrayInfos; }
        /// <summary>
        /// Stays null until a derived class sets it.
        /// </summary>
        public ValueParser<Y> BaseParser { get => _baseParser; protected set => _baseParser = value; }
    }
}
