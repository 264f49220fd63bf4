/*
 * Exception for DDEML failures that carries an optional integer code, which survives serialization
 * under a fixed key.
 */
using System;
using System.Runtime.Serialization;

namespace NDde.Foundation
{
	[Serializable]
    internal class DdemlException : Exception
    {
        private int _Code;

        /// <summary>
        /// The default message comes from the shared resource set in RallaZa.ThreadHelper, which
        /// must contain an UnknownErrorMessage entry.
        /// </summary>
        public DdemlException()
            : this(RallaZa.ThreadHelper.g_Resource.GetString("UnknownErrorMessage"))
        {
        }

        public DdemlException(string message) 
            : base (message)
        {
        }

        public DdemlException(string message, int code) 
            : base (message)
        {
            _Code = code;
        }

        protected DdemlException(SerializationInfo info, StreamingContext context) : 
            base (info, context)
        {
            // Reads the key that GetObjectData writes; both strings must stay identical, or
            // deserialization throws for the missing entry.
            _Code = info.GetInt32("NDde.Ddeml.DdemlException.Code");
        }
		
        public int Code
        {
            get
            {
                return _Code;
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
			info.AddValue("NDde.Ddeml.DdemlException.Code", _Code);
            base.GetObjectData(info, context);
        }
    }
}
