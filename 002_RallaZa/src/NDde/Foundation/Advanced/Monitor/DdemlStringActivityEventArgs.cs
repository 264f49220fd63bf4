/*
 * Event data describing one string activity: the string, the kind of action and a task handle, all
 * fixed at construction.
 */
using System;

namespace NDde.Foundation.Advanced.Monitor
{
	internal sealed class DdemlStringActivityEventArgs : DdemlEventArgs
	{
		private string _Value = "";
		private DdemlStringActivityType _Action =
			DdemlStringActivityType.Create;
		private IntPtr _TaskHandle = IntPtr.Zero;

		/// <summary>
		/// All three fields are overwritten here, so their initial values are never seen through
		/// the getters.
		/// </summary>
		public DdemlStringActivityEventArgs(string value,
			DdemlStringActivityType action, IntPtr taskHandle)
			: base()
		{
			_Value = value;
			_Action = action;
			_TaskHandle = taskHandle;
		}

		public string Value
		{
			get
			{
				return _Value;
			}
		}

		public DdemlStringActivityType Action
		{
			get
			{
				return _Action;
			}
		}
	}
}
