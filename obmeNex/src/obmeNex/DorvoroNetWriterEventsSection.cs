/*
 * Handles NetWriter callbacks. A card detection logs the data-carrier UID and passes it to
 * PublishCard as CardDetectedNotification, while card-lost and connection changes only log the
 * device. Unlike the card-reader section, this one keeps no memory per reader, so every detection
 * reaches PublishCard, repeats of the same card included.
 */
using GAT.Comms.AccessEngine.Data;
using GAT.Comms.Devices.G7.Helpers.GatWriter_Helpers;

namespace obmeNex
{
    internal sealed class DorvoroNetWriterEventsSection : INetWriterEventsSection
    {
        public void CardDetectedNotification(IDeviceInformation sender, CardDetectedEventArgs args)
        {
            AdapterLog.Info("NetWriter CardDetectedNotification received. uid=" + args.DataCarrierUID + " device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
            // PublishCard drops an empty UID and writes a log line for it.
            GantnerAdapterEventPublisher.PublishCard(sender, args.DataCarrierUID, "CardDetectedNotification");
        }

        public void CardLostNotification(IDeviceInformation sender)
        {
            AdapterLog.Info("NetWriter CardLostNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
        }

        public void ConnectionLostNotification(IDeviceInformation sender)
        {
            AdapterLog.Info("NetWriter ConnectionLostNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
        }

        public void ConnectionReopenedNotification(IDeviceInformation sender)
        {
            AdapterLog.Info("NetWriter ConnectionReopenedNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
        }
    }
}
