// Stand-in for the Phantom engine (not in the repo): written only from its callers.
namespace Phantom.Utils
{
    /// <summary>
    /// A value that is computed when it is read (the grammar's EvaluatedValue and ReferenceValue).
    /// </summary>
    public abstract class CalculatedValue
    {
        protected string stringValue;

        protected CalculatedValue(string value)
        {
            SetString(value);
        }

        public virtual void SetString(string stringValue)
        {
            this.stringValue = stringValue;
        }

        public abstract object GetValue();

        public abstract object Clone();

        public abstract object NegativeClone();
    }
}
