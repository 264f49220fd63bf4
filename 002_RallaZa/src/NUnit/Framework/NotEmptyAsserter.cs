using System;
using System.Collections;

namespace NUnit.Framework
{
    /// <summary>
    /// Asserts that a string or a collection is not empty.
    /// </summary>
    public class NotEmptyAsserter : ConditionAsserter
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aString">String to be checked</param>
        /// <param name="message">Message to show if test fails</param>
        /// <param name="args">Arguments used to format the message</param>
        public NotEmptyAsserter(string aString, string message, params object[] args)
            : base(aString != String.Empty, message, args) { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="collection">Collection to be checked</param>
        /// <param name="message">Message to show if test fails</param>
        /// <param name="args">Arguments used to format the message</param>
        public NotEmptyAsserter(ICollection collection, string message, params object[] args)
            : base(collection.Count != 0, message, args) { }
    }

}
