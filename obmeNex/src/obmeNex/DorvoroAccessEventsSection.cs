/*
 * Receives connection-lost and connection-reopened callbacks for terminals and only writes each
 * one, with a description of the device, to the adapter log. Each explicit interface member
 * forwards to the public method of the same name, so calls through IAccessEventsSection and calls
 * on the class run the same body.
 */
using DemoAdapter;
using GAT.Comms.AccessEngine.Data;

namespace obmeNex
{
    internal sealed class DorvoroAccessEventsSection : AccessEventsSection, IAccessEventsSection
    {
        public void TerminalConnectionLostNotification(IDeviceInformation sender)
        {
            AdapterLog.Info("Access TerminalConnectionLostNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
        }

        void IAccessEventsSection.TerminalConnectionLostNotification(IDeviceInformation sender)
        {
            TerminalConnectionLostNotification(sender);
        }

        public void TerminalConnectionReopenedNotification(IDeviceInformation sender)
        {
            AdapterLog.Info("Access TerminalConnectionReopenedNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
        }

        void IAccessEventsSection.TerminalConnectionReopenedNotification(IDeviceInformation sender)
        {
            TerminalConnectionReopenedNotification(sender);
        }
    }
}
