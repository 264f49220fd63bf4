/*
 * Event data holding one service name; the constructor's value, even null, replaces the empty
 * default.
 */
namespace NDde.Foundation.Advanced
{
	internal sealed class DdemlRegistrationEventArgs : DdemlEventArgs
	{
		private string _Service = "";

        public DdemlRegistrationEventArgs(string service)
        {
            _Service = service;
        }

		public string Service
		{
			get
			{
				return _Service;
			}
		}
	}
}
