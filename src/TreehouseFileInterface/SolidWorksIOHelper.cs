using System.Windows.Threading;

namespace TreehouseFileInterface
{
    /// <summary>
    /// Passes status messages from the reading and writing threads to the display registered by
    /// the viewer, through that display's dispatcher.
    /// </summary>
    public static class SolidWorksIOHelper
    {
        public delegate void DocumentIOStatusUpdateDelegateType(string message);

        private static Dispatcher statusDispatcher;
        private static DocumentIOStatusUpdateDelegateType statusUpdate;

        public static void SetDispatcherAndDelegateForIOUpdates(Dispatcher dispatcher, DocumentIOStatusUpdateDelegateType update)
        {
            statusDispatcher = dispatcher;
            statusUpdate = update;
        }

        /// <summary>
        /// Queues the message on the registered dispatcher without waiting for it, so a worker
        /// thread never blocks on the UI here. Does nothing until a display is registered.
        /// </summary>
        public static void SendStatusUpdate(string message)
        {
            Dispatcher dispatcher = statusDispatcher;
            DocumentIOStatusUpdateDelegateType update = statusUpdate;
            if (dispatcher != null && update != null)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, update, message);
            }
        }
    }
}
