using System.Collections.Generic;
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
        /// The card lying on each reader, by the reader's unique id, so a card on one reader
        /// neither hides nor republishes the card on another. The engine may call from several
        /// threads, so the map is locked.
        /// </summary>
        private readonly Dictionary<string, string> _lastDetectedCards = new Dictionary<string, string>();

        public void CardDetectedNotification(IDeviceInformation sender, CardDetectedEventArgs args)
        {
            AdapterLog.Info("CardReader CardDetectedNotification received. uid=" + args.CardUniqueNumber + " device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
            string reader = GantnerAdapterEventPublisher.ReadDeviceUniqueId(sender);
            lock (_lastDetectedCards)
            {
                string lastDetectedCard;
                if (_lastDetectedCards.TryGetValue(reader, out lastDetectedCard) && args.CardUniqueNumber == lastDetectedCard)
                {
                    AdapterLog.Info("CardReader duplicate card ignored. uid=" + args.CardUniqueNumber);
                    return;
                }

                _lastDetectedCards[reader] = args.CardUniqueNumber;
            }
            GantnerAdapterEventPublisher.PublishCard(sender, args.CardUniqueNumber, "CardDetectedNotification");
        }

        public void CardLostNotification(IDeviceInformation sender)
        {
            AdapterLog.Info("CardReader CardLostNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
            // Forgetting the reader's card lets the same card be published again on its next detection.
            lock (_lastDetectedCards)
            {
                _lastDetectedCards.Remove(GantnerAdapterEventPublisher.ReadDeviceUniqueId(sender));
            }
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
