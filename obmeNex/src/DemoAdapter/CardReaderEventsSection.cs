using System;
using GAT.Comms.AccessEngine.Data;
using GAT.Comms.Devices.CardReadersHelper;

namespace DemoAdapter {
    /// <summary>
    /// This class contains all the "methods" and "notifications" that the access system accepts to communicate with this adapter.
    /// Please implement at least one of the two classes.
    /// </summary>
    public class CardReaderEventsSection: ICardReaderEventsSection {
        /// <summary>
        /// Holds the card currently on the reader, so repeated once-per-second detections of the
        /// same card can be told apart from a new one.
        /// </summary>
        private string _lastDetectedCard;
        /// <summary>
        /// This methods notifies the adapter of card detection. Please note that if the card is detected, this method will be called once
        /// per second until the card has been evacuated.
        /// </summary>
        public void CardDetectedNotification(IDeviceInformation sender, CardDetectedEventArgs args) {
            // Only a change of card is acted on; the repeated notifications for a card still
            // present are ignored.
            if (args.CardUniqueNumber != _lastDetectedCard) {
                // A plain string assignment; the empty catch swallows anything raised in this
                // block.
                try {
                    _lastDetectedCard = args.CardUniqueNumber;
                } catch (Exception) {
                }
            }
        }

        /// <summary>
        /// This methods notifies the adapter of card evacuation. When the card has been evacuated, the CardDetectedNotification 
        /// method will not be called anymore.
        /// </summary>
        public void CardLostNotification(IDeviceInformation sender) {
            // Reset so that the same card placed again after removal is treated as newly detected.
            _lastDetectedCard = String.Empty;
        }

        /// <summary>
        /// This method will be called when the ADAM lost the communication with the device.
        /// </summary>
        public void ConnectionLostNotification(IDeviceInformation sender) {
        }

        /// <summary>
        /// This method will be called when the communication with the device has been recovered.
        /// </summary>
        public void ConnectionRecoveredNotification(IDeviceInformation sender) {
        }
    }
}
