using System.Linq;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// Properties of a math operation node: the operators to apply and whether a fixed
    /// value or a variable is used as operand.
    /// </summary>
    public class TcIoTAlySPMathOperationProperties : TcIoTAlySPRuleNodePropertiesBase
    {
        
        /// <summary>
        /// This property selects between values and variables
        /// </summary>
        private bool _UseValue;

        /// <summary>
        /// Simplest way to check which operator is chosen, as string
        /// </summary>
        public string VariableOperator
        {
            // Operator used when a variable operand is selected (UseValue false).
            get
            {
                return _SelectedVariableOperator;
            }
            set
            {
                if (this._SelectedVariableOperator != value)
                {
                    _SelectedVariableOperator = value;
                }
            }
        }

        private string _SelectedVariableOperator = "+";

        /// <summary>
        /// Chooses between MathOperand (true) and a variable operand (false); defaults to false.
        /// </summary>
        public bool UseValue
        {
            get
            {
                return _UseValue;
            }
            set
            {
                if (this._UseValue != value)
                {
                    _UseValue = value;
                }
            }
        }
        /// <summary>
        /// Simplest way to check which operator is chosen, as string
        /// </summary>
        public string ValueOperator
        {
            // Operator used when UseValue is true; defaults to "+" via _SelectedValueOperator.
            get
            {
                return _SelectedValueOperator;
            }
            set
            {
                if (this._SelectedValueOperator != value)
                {
                    _SelectedValueOperator = value;
                }
            }
        }

        /// <summary>
        /// entered value from user
        /// </summary>
        private string _Value;
        /// <summary>
        /// Kept as text; parsing into a number is left to the consumer.
        /// </summary>
        public string MathOperand
        {
            get
            {
                return _Value;
            }
            set
            {
                if (this._Value != value)
                {
                    _Value = value;
                }

            }
        }
        private string _SelectedValueOperator = "+";

        private int _OutputSymbolID;

        /// <summary>
        /// ID of the symbol that receives the result of the operation.
        /// </summary>
        public int OutputSymbolID
        {
            get
            {
                return _OutputSymbolID;
            }
            set
            {
                if (this._OutputSymbolID != value)
                {
                    this._OutputSymbolID = value;
                }
            }
        }
    }
}
