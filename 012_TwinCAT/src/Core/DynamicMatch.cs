/*
 * Wraps a Regex and the Match it produced so dynamic code can treat the result in several ways: as
 * a boolean for success, as a string for the matched text, or as an object whose members and
 * indexes are the capture groups. Every lookup reads the stored Match, so one instance reflects a
 * single match attempt. The Regex is kept only to report group names.
 */
namespace TwinCAT.Core
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Globalization;
    using System.Linq.Expressions;
    using System.Text.RegularExpressions;

    public sealed class DynamicMatch : DynamicObject
    {
        /// <summary>
        /// Result of a single match attempt; every operator and dynamic hook reads Success, Value
        /// or Groups from it.
        /// </summary>
        private readonly Match _Match;
        /// <summary>
        /// Kept so GetDynamicMemberNames can list the pattern's group names, including unmatched
        /// ones.
        /// </summary>
        private readonly Regex _Regex;

        public DynamicMatch(Regex regex, Match match)
        {
            this._Regex = regex;
            this._Match = match;
        }

        public override IEnumerable<string> GetDynamicMemberNames() => this._Regex.GetGroupNames();

        /// <summary>
        /// Equals and GetHashCode keep the base reference semantics, so the == overloads below
        /// never affect dictionary or set behaviour.
        /// </summary>
        public override int GetHashCode() => base.GetHashCode();

        public override bool Equals(object obj) => base.Equals(obj);

        /// <summary>
        /// Compares match success with a bool. For example, a successful match makes "m == true"
        /// true. A null wrapper counts as unequal to either value.
        /// </summary>
        public static bool operator ==(DynamicMatch match, bool compareObject)
        {
            if (ReferenceEquals(match, null))
            {
                return false;
            }
            return (match._Match.Success == compareObject);
        }

        public static bool operator !=(DynamicMatch match, bool compareObject)
        {
            if (ReferenceEquals(match, null))
            {
                return true;
            }
            return (match._Match.Success != compareObject);
        }

        /// <summary>
        /// Compares the whole matched text with a string. A null on either side is never equal, so
        /// "m == null" with a string-typed null is false.
        /// </summary>
        public static bool operator ==(DynamicMatch match, string compareObject)
        {
            if (ReferenceEquals(match, null))
            {
                return false;
            }
            if (compareObject == null)
            {
                return false;
            }
            return (match._Match.Value == compareObject);
        }

        public static bool operator !=(DynamicMatch match, string compareObject)
        {
            if (ReferenceEquals(match, null))
            {
                return true;
            }
            if (compareObject == null)
            {
                return true;
            }
            return (match._Match.Value != compareObject);
        }

        /// <summary>
        /// An explicit cast to Match returns the stored Match, including a failed one. A cast to
        /// string gives the matched text, or null on failure. A cast to bool or bool? gives
        /// Success. Any other type falls back to DynamicObject, which reports no conversion.
        /// </summary>
        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            if (binder == null)
            {
                throw new ArgumentNullException("binder");
            }
            if (binder.Type == typeof(Match))
            {
                result = this._Match;
                return true;
            }
            if (binder.Type == typeof(string))
            {
                if (this._Match.Success)
                {
                    result = this._Match.Value;
                    return true;
                }
                result = null;
                return true;
            }
            if ((binder.Type == typeof(bool)) || (binder.Type == typeof(bool?)))
            {
                result = this._Match.Success;
                return true;
            }
            return base.TryConvert(binder, out result);
        }

        /// <summary>
        /// Only single-index access is handled. The index is turned into an invariant-culture
        /// string, so both m[1] and m["1"] look up group "1".
        /// </summary>
        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            if (binder == null)
            {
                throw new ArgumentNullException("binder");
            }
            if (indexes == null)
            {
                throw new ArgumentNullException("indexes");
            }
            if (indexes.Length == 1)
            {
                Group group = this._Match.Groups[Convert.ToString(indexes[0], CultureInfo.InvariantCulture)];
                // Unknown or unmatched groups yield null instead of failing, so lookups never
                // throw for a missing group.
                if ((group != null) && group.Success)
                {
                    result = group.Value;
                    return true;
                }
                result = null;
                return true;
            }
            return base.TryGetIndex(binder, indexes, out result);
        }

        /// <summary>
        /// The member name is used as the group name. For example, with pattern (?&lt;num&gt;\d+)
        /// on "id 42", m.num gives "42", and m.other gives null.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            if (binder == null)
            {
                throw new ArgumentNullException("binder");
            }
            Group group = this._Match.Groups[binder.Name];
            if ((group != null) && group.Success)
            {
                result = group.Value;
                return true;
            }
            result = null;
            return true;
        }

        /// <summary>
        /// IsTrue and IsFalse let the object stand directly in if conditions and in &amp;&amp; or
        /// || expressions. Not supports !m. All three read Success.
        /// </summary>
        public override bool TryUnaryOperation(UnaryOperationBinder binder, out object result)
        {
            if (binder == null)
            {
                throw new ArgumentNullException("binder");
            }
            if (binder.Operation == ExpressionType.IsTrue)
            {
                result = this._Match.Success;
                return true;
            }
            if ((binder.Operation == ExpressionType.IsFalse) || (binder.Operation == ExpressionType.Not))
            {
                result = !this._Match.Success;
                return true;
            }
            return base.TryUnaryOperation(binder, out result);
        }
    }
}
