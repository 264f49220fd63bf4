namespace NUnit.Framework
{
	/// <summary>
	/// Helper class to allow Assert.IsNaN
	/// </summary>
	public class NaNAsserter:ConditionAsserter
	{
		/// <summary>
        /// Constructs an NaNAsserter relative to a double
		/// </summary>
        /// <param name="aDouble"></param>
		/// <param name="message">A message to display if the assertion fails</param>
		/// <param name="args">Arguments used in formatting the message</param>
        public NaNAsserter(double aDouble, string message, params object[] args)
            : base(double.IsNaN(aDouble), message, args)
		{
		}
	}
}
