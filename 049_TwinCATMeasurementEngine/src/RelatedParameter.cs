/*
 * Binds a module parameter, matched by short symbol name, to a cached value. Register attaches a
 * parameter whose SymbolShortName equals Name. Assigning a different parameter calls Update, which
 * typed subclasses use to read, convert and cache the value. Unregister and Clear detach the
 * parameter. The resize variant tracks only the binding.
 */
using TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    abstract class RelatedParameter
    {
        private ModuleParameter _Parameter;

        public string Name { get; set; }

        public ModuleParameter Parameter
        {
            get => _Parameter;
            set
            {
                // Reassigning the same parameter skips Update; Update's changed flag is discarded
                // here.
                if (_Parameter != value)
                {
                    _Parameter = value;

                    Update();
                }
            }
        }

        /// <summary>
        /// Returns true only when the cached value changed.
        /// </summary>
        public abstract bool Update();

        public bool Register(ModuleParameter parameter)
        {
            // Plain string equality, so the match is exact and case-sensitive.
            if (parameter.SymbolShortName == Name)
            {
                Parameter = parameter;
                return true;
            }
            return false;
        }

        public void Unregister(ModuleParameter parameter)
        {
            // Only detaches when this exact parameter is bound, so unregistering another parameter
            // is a no-op.
            if (parameter == Parameter)
            {
                Parameter = null;
            }
        }

        public void Clear()
        {
            Parameter = null;
        }
    }

    class RelatedParameterResize : RelatedParameter
    {
        public RelatedParameterResize(string name) 
        {
            Name = name;
        }

        public override bool Update()
        {
            return false;
        }
    }

    abstract class RelatedParameter<T> : RelatedParameter
    {
        public T Value;

        protected abstract T ConvertValue(object value);

        protected abstract bool EqualValue(T newValue);

        public override bool Update()
        {
            // With no parameter bound, Value keeps its last reading; Clear does not reset it.
            if (Parameter != null)
            {
                T value = ConvertValue(Parameter.ReadValue());
                if (!EqualValue(value))
                {
                    Value = value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lets the object be used directly as its value; a null reference throws on the field
        /// access.
        /// </summary>
        public static implicit operator T(RelatedParameter<T> d)
        {
            return d.Value;
        }
    }

    class RelatedParameterInt : RelatedParameter<int>
    {
        protected override int ConvertValue(object value)
        {
            if (value is int i)
            {
                return i;
            }
            if (value is long l)
            {
                return (int)l;
            }
            if (value is uint u)
            {
                return (int)u;
            }
            if (value is ulong ul)
            {
                return (int)ul;
            }
            else
            {
                // Any other type, including null or short, reads as 0.
                return 0;
            }
        }

        protected override bool EqualValue(int newValue)
        {
            return Value == newValue;
        }
    }

    class RelatedParameterDouble : RelatedParameter<double>
    {
        public RelatedParameterDouble() 
        {
            // Starts at 1.0, matching the fallback for unconvertible values.
            Value = 1.0;
        }

        protected override double ConvertValue(object value)
        {
            if (value is double d)
            {
                return d;
            }
            if (value is int i)
            {
                return i;
            }
            if (value is long l)
            {
                return l;
            }
            if (value is uint u)
            {
                return u;
            }
            if (value is ulong ul)
            {
                return ul;
            }
            else
            {
                // For example, a float or null reading yields 1.0.
                return 1.0;
            }
        }

        protected override bool EqualValue(double newValue)
        {
            // Exact comparison: a NaN reading never equals itself, so it counts as changed on
            // every Update.
            return Value == newValue;
        }
    }
}
