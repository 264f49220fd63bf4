/*
 * Exposes a conversation-activity event publicly: each property reads its value on demand from the
 * internal record that the internal constructor stores.
 */
using System;
using NDde.Foundation.Advanced.Monitor;

namespace NDde.Advanced.Monitor
{
	public sealed class DdeConversationActivityEventArgs : DdeEventArgs
	{
		/// <summary>
		/// A null record is accepted here but makes every getter throw.
		/// </summary>
		private DdemlConversationActivityEventArgs _DdemlObject;

		internal DdeConversationActivityEventArgs(DdemlConversationActivityEventArgs args)
			: base()
		{
			_DdemlObject = args;
		}

		public string Service
		{
			get
			{
				return _DdemlObject.Service;
			}
		}

		public string Topic
		{
			get
			{
				return _DdemlObject.Topic;
			}
		}

		public bool IsEstablished
		{
			get
			{
				return _DdemlObject.IsEstablished;
			}
		}

		public IntPtr ClientHandle
		{
			get
			{
				return _DdemlObject.ClientHandle;
			}
		}

		public IntPtr ServerHandle
		{
			get
			{
				return _DdemlObject.ServerHandle;
			}
		}
	}
}
