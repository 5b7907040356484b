using System;
using GAT.Comms.AccessEngine.Data;
using GAT.Comms.Devices.G7.Helpers.GatWriter_Helpers;
using GAT.Comms.Devices.NetWriter;

namespace DemoAdapter {
    /// <summary>
    /// This class contains all the "methods" and "notifications" that the access system accepts to communicate with this adapter.
    /// Please implement at least one of the two classes.
    /// </summary>
    public class MyNetWriterEventsSection: INetWriterEventsSection {

        /// <summary>
        /// Used to issue commands back to the device that raised the notification.
        /// </summary>
        private IAccessEngine _accessEngine;

        /// <summary>
        /// accessEngine must be non-null, since CardDetectedNotification dereferences it without a
        /// check.
        /// </summary>
        public MyNetWriterEventsSection(IAccessEngine accessEngine) {
            _accessEngine = accessEngine;
        }

        /// <summary>
        /// This methods notifies the adapter of card detection. Please note that if the card is detected, this method will be called once
        /// per second until the card has been evacuated. This device is a card writer, so you can read or write persons related data on this card.
        /// </summary>
        /// <param name="sender">Device information of the device which performed the notification.</param>
        /// <param name="args">Object containing all details of the card</param>
        public void CardDetectedNotification(IDeviceInformation sender, CardDetectedEventArgs args) {
            // Reads from the card on the device that sent the notification. Because detection
            // repeats about once per second while a card is present, this read also repeats.
            var lockerInfo = _accessEngine.NetWriterCommandsSection.ReadLockerInfo(sender);
            // Either the result or its segment list may be null, in which case the card is
            // skipped.
            if(lockerInfo != null && lockerInfo.LockerSegments!=null ) {
                // The loop body is empty, so the segments are enumerated without any effect.
                foreach (var segment in lockerInfo.LockerSegments) {
                }
            }
        }

        /// <summary>
        /// This methods notifies the adapter of card evacuation. When the card has been evacuated, the CardDetectedNotification 
        /// method will not be called anymore.
        /// </summary>
        /// <param name="sender">Device information of the device which performed the notification.</param>
        public void CardLostNotification(IDeviceInformation sender) {
        }

        /// <summary>
        /// This method will be called when the ADAM lost the communication with the device.
        /// </summary>
        /// <param name="sender">Device information of the device which performed the notification.</param>
        public void ConnectionLostNotification(IDeviceInformation sender) {
        }

        /// <summary>
        /// This method will be called when the communication with the device has been recovered.
        /// </summary>
        /// <param name="sender">Device information of the device which performed the notification.</param>
        public void ConnectionReopenedNotification(IDeviceInformation sender) {
        }
    }
}
