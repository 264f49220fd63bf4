// Stand-in for the bases of the NDde library pieces that the add-in carries in its own source.
using System;

namespace NDde
{
    /// <summary>Base of the public DDE event arguments.</summary>
    public class DdeEventArgs : EventArgs
    {
    }
}

namespace NDde.Foundation
{
    /// <summary>Base of the DDEML-level event arguments.</summary>
    public class DdemlEventArgs : EventArgs
    {
    }
}

namespace NDde.Foundation.Advanced.Monitor
{
    public enum DdemlStringActivityType { Create = 1, Delete = 2, Lock = 3, Unlock = 4, CleanUp = 5 }

    /// <summary>A conversation seen by the DDE monitor.</summary>
    public sealed class DdemlConversationActivityEventArgs : NDde.Foundation.DdemlEventArgs
    {
        public DdemlConversationActivityEventArgs(string service, string topic, bool isEstablished, IntPtr clientHandle, IntPtr serverHandle)
        {
            Service = service;
            Topic = topic;
            IsEstablished = isEstablished;
            ClientHandle = clientHandle;
            ServerHandle = serverHandle;
        }

        public string Service { get; private set; }
        public string Topic { get; private set; }
        public bool IsEstablished { get; private set; }
        public IntPtr ClientHandle { get; private set; }
        public IntPtr ServerHandle { get; private set; }
    }
}
