using System;

namespace NUnit.Framework
{
    /// <summary>
    /// Provides operations on strings based upon containment of one
    /// string in another.
    /// </summary>
    public class ContainsAsserter : StringAsserter
    {
        #region Properties

        /// <summary>
        /// Returns the expectation for this assertion as a string
        /// </summary>
        protected string Expectation
        {
            // For an expected value of abc, this yields String containing "abc".
            get { return string.Format("String containing \"{0}\"", expected); }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="actual">The actual value to use</param>
        /// <param name="message">The failure message to display</param>
        /// <param name="args">Arguments to pass into the formatter</param>
        /// <param name="expected">The expected value</param>
        public ContainsAsserter(string expected, string actual, string message, params object[] args) 
            : base(expected, actual, message, args) { }
        #endregion

        #region ConstraintAsserter Members

        /// <summary>
        /// Returns true if the test succeeds, false otherwise
        /// </summary>
        public bool Test()
        {
            // String.IndexOf(string) is case-sensitive and uses the current culture. An empty
            // expected string is found at index 0, so the test always passes.
            return actual.IndexOf(expected) >= 0;
        }
        #endregion

    }
}
