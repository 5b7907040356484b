using GAT.Comms.AccessEngine.Data;
using GAT.Comms.Devices.CardReadersHelper;

namespace obmeNex
{
    /// <summary>
    /// Handles card reader callbacks and publishes a card only the first time it appears until the
    /// reader reports it lost.
    /// </summary>
    internal sealed class DorvoroCardReaderEventsSection : ICardReaderEventsSection
    {
        /// <summary>
        /// A single field is shared by every reader this instance serves, so a card seen on one
        /// reader hides the same UID on another reader until a loss is reported.
        /// </summary>
        private string _lastDetectedCard;

        public void CardDetectedNotification(IDeviceInformation sender, CardDetectedEventArgs args)
        {
            AdapterLog.Info("CardReader CardDetectedNotification received. uid=" + args.CardUniqueNumber + " device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
            if (args.CardUniqueNumber == _lastDetectedCard)
            {
                AdapterLog.Info("CardReader duplicate card ignored. uid=" + args.CardUniqueNumber);
                return;
            }

            _lastDetectedCard = args.CardUniqueNumber;
            GantnerAdapterEventPublisher.PublishCard(sender, args.CardUniqueNumber, "CardDetectedNotification");
        }

        public void CardLostNotification(IDeviceInformation sender)
        {
            AdapterLog.Info("CardReader CardLostNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
            // Clearing the field lets the same card be published again on its next detection.
            _lastDetectedCard = string.Empty;
        }

        public void ConnectionLostNotification(IDeviceInformation sender)
        {
            AdapterLog.Info("CardReader ConnectionLostNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
        }

        public void ConnectionRecoveredNotification(IDeviceInformation sender)
        {
            AdapterLog.Info("CardReader ConnectionRecoveredNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
        }
    }
}
