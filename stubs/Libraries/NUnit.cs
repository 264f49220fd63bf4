// Stand-in for the NUnit asserter bases that the add-in's own asserter pieces derive from.
namespace NUnit.Framework
{
    /// <summary>Checks a condition computed when the asserter is made.</summary>
    public class ConditionAsserter
    {
        protected bool condition;
        protected string message;
        protected object[] args;

        public ConditionAsserter(bool condition, string message, params object[] args)
        {
            this.condition = condition;
            this.message = message;
            this.args = args;
        }

        public virtual bool Test()
        {
            return condition;
        }
    }

    /// <summary>Holds an expected and an actual string for a derived test.</summary>
    public class StringAsserter
    {
        protected string expected;
        protected string actual;
        protected string message;
        protected object[] args;

        public StringAsserter(string expected, string actual, string message, params object[] args)
        {
            this.expected = expected;
            this.actual = actual;
            this.message = message;
            this.args = args;
        }
    }
}
