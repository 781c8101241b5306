/*
 * Evaluates an element against an ordered list of predicate sets whose results are folded left to
 * right into one boolean. Each FilterSet wraps a predicate, an optional inversion and a logic
 * operator. Filter.Pass seeds the running result with the first set's outcome. It then combines
 * each later outcome with that running result through the later set's own Logic. There is no
 * operator precedence and no short-circuit, so every predicate runs on every call, and the order
 * in which sets are added decides the outcome.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Ads;
using TwinCAT.Ads.Internal;
using TwinCAT.Router.Native;

namespace TwinCAT.Router
{
    /// <summary>
    /// Collection of filter sets evaluated in insertion order; the list can be changed freely
    /// between Pass calls.
    /// </summary>
    public class Filter<T>: ICollection<FilterSet<T>>
    {
        List<FilterSet<T>> _filterSets;

        public Filter()
        {
            _filterSets = new List<FilterSet<T>>();
        }

        public bool Pass(T element)
        {
            // The first set only seeds the result, so its Logic value is never used.
            bool isFirstIteration = true;
            // With no sets the loop never runs and Pass returns this initial true, so an empty
            // filter passes every element.
            bool functionResult = true;

            foreach (FilterSet<T> filterSet in _filterSets)
            {
                bool result = filterSet.Pass(element);

                if (isFirstIteration)
                {
                    isFirstIteration = false;
                    functionResult = result;
                }
                else
                {
                    // Example: sets A (true), B (false, AND), C (true, OR) give true, then true &&
                    // false = false, then false || true = true.
                    functionResult = CombineResults(functionResult, result, filterSet.Logic);
                }
            }

            return functionResult;
        }

        /// <summary>
        /// Applies the current set's operator with the running result on the left and the set's own
        /// result on the right.
        /// </summary>
        private bool CombineResults(bool resultPass, bool singlePass, FilterLogic filterLogic)
        {
            switch (filterLogic)
            {
                case FilterLogic.AND:
                    return resultPass && singlePass;
                case FilterLogic.OR:
                    return resultPass || singlePass;
                case FilterLogic.XOR:
                    return resultPass ^ singlePass;
                case FilterLogic.NAND:
                    return !(resultPass && singlePass);
                case FilterLogic.NOR:
                    return !(resultPass || singlePass);
                case FilterLogic.XNOR:
                    return resultPass == singlePass;
                // A FilterLogic value not listed above leaves the running result unchanged, so
                // that set has no effect.
                default:
                    return resultPass;
            }
        }

        #region ICollection
        #region ICollection<FilterSet<T>> Members

        public void Add(FilterSet<T> filterSet)
        {
            _filterSets.Add(filterSet);
        }

        public void Clear()
        {
            _filterSets.Clear();
        }

        public bool Contains(FilterSet<T> filterSet)
        {
            return _filterSets.Contains(filterSet);
        }

        public void CopyTo(FilterSet<T>[] array, int arrayIndex)
        {
            _filterSets.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _filterSets.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(FilterSet<T> filterSet)
        {
            return _filterSets.Remove(filterSet);
        }

        #endregion

        #region IEnumerable<FilterSet<T>> Members

        public IEnumerator<FilterSet<T>> GetEnumerator()
        {
            return _filterSets.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _filterSets.GetEnumerator();
        }

        #endregion
        #endregion

        /// <summary>
        /// The indexer is read-only; an out-of-range idx surfaces the List indexer's exception.
        /// </summary>
        public FilterSet<T> this[int idx]
        {
            get { return _filterSets[idx]; }
        }
    }

    /// <summary>
    /// One condition of a Filter: a predicate, whether to negate its outcome, and how to join that
    /// outcome with the results of the sets before it.
    /// </summary>
    public class FilterSet<T>
    {
        bool _invert = false;

        Func<T, bool> _conditionPredicate;

        /// <summary>
        /// Sets built with the one-argument constructor combine by OR.
        /// </summary>
        FilterLogic _logic = FilterLogic.OR;

        public FilterSet(Func<T, bool> conditionPredicate)
        {
            _conditionPredicate = conditionPredicate;
        }
        

        public FilterSet(Func<T, bool> conditionPredicate, FilterLogic logic)
            : this(conditionPredicate)
        {
            _logic = logic;
        }

        public FilterSet(Func<T, bool> conditionPredicate, FilterLogic logic, bool invert)
            : this(conditionPredicate, logic)
        {
            _invert = invert;
        }

        public FilterLogic Logic
        {
            get { return _logic; }
            set { _logic = value; }
        }

        public bool Invert
        {
            get { return _invert; }
            set { _invert = value; }
        }

        public Func<T, bool> ConditionPredicate
        {
            get { return _conditionPredicate; }
            set { _conditionPredicate = value; }
        }

        /// <summary>
        /// The predicate is called on every Pass. Invert negates its result before the Filter
        /// applies Logic, so inversion binds tighter than the combining operator.
        /// </summary>
        public bool Pass(T element)
        {
            if (_invert)
            {
                return !this.ConditionPredicate(element);
            }
            else
            {
                return this.ConditionPredicate(element);
            }
        }
    }
}
