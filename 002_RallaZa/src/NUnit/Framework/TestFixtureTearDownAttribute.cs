using System;

namespace NUnit.Framework
{
    /// <summary>
    /// Attribute used to mark a fixture teardown method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class TestFixtureTearDownAttribute : System.Attribute
    {
        /// <summary>
        /// Construct a TestFixtureTearDownAttribute
        /// </summary>
        public TestFixtureTearDownAttribute()
        {
        }
    }
}
