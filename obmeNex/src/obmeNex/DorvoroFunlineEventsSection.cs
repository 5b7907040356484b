/*
 * Handles FunLine device callbacks. The request and the notification for card identification both
 * go through Publish, which logs the card number and passes it to PublishCard to be written to the
 * named pipe. The other callbacks only log the device. Both request callbacks answer the device
 * with a success result and the text "OK", whatever happens to the published event. Each explicit
 * interface member forwards to its public counterpart, so either path runs the same body.
 */
using DemoAdapter;
using GAT.Comms.AccessEngine.Data;
using GAT.Comms.Devices.FunLine.EventArguments;
using GAT.Comms.Devices.FunLine.Results;

namespace obmeNex
{
    internal sealed class DorvoroFunlineEventsSection : FunlineEventsSection, IFunlineEventsSection
    {
        /// <summary>
        /// Publishing runs before the result is built, so the device's answer waits for the pipe
        /// attempt. PublishCard limits that wait with a 250 ms connect timeout and only logs a
        /// failure.
        /// </summary>
        public CardIdentificationGATAccessResult GATAccessCardIdentificationRequest(IDeviceInformation sender, CardIdentificationGATAccessEventArguments args)
        {
            Publish(sender, args.CardNumber, "GATAccessCardIdentificationRequest");
            // PublishCard returns nothing, so this answer does not depend on whether the event was
            // delivered or whether the card number was empty.
            return new CardIdentificationGATAccessResult(true, "OK");
        }

        CardIdentificationGATAccessResult IFunlineEventsSection.GATAccessCardIdentificationRequest(IDeviceInformation sender, CardIdentificationGATAccessEventArguments args)
        {
            return GATAccessCardIdentificationRequest(sender, args);
        }

        /// <summary>
        /// The event is published under its own name, so a consumer can tell this notification from
        /// the request for the same card.
        /// </summary>
        public void GATAccessCardIdentificationNotification(IDeviceInformation sender, CardIdentificationGATAccessEventArguments args)
        {
            Publish(sender, args.CardNumber, "GATAccessCardIdentificationNotification");
        }

        void IFunlineEventsSection.GATAccessCardIdentificationNotification(IDeviceInformation sender, CardIdentificationGATAccessEventArguments args)
        {
            GATAccessCardIdentificationNotification(sender, args);
        }

        public void GATAccessActionStartedNotification(IDeviceInformation sender, ActionStartedGATAccessEventArguments args)
        {
            AdapterLog.Info("Funline GATAccessActionStartedNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
        }

        void IFunlineEventsSection.GATAccessActionStartedNotification(IDeviceInformation sender, ActionStartedGATAccessEventArguments args)
        {
            GATAccessActionStartedNotification(sender, args);
        }

        public void ActionCancelledNotification(IDeviceInformation sender)
        {
            AdapterLog.Info("Funline ActionCancelledNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
        }

        void IFunlineEventsSection.ActionCancelledNotification(IDeviceInformation sender)
        {
            ActionCancelledNotification(sender);
        }

        public void DirectAccessControlExecutedNotification(IDeviceInformation sender, DirectAccessControlEventArguments args)
        {
            AdapterLog.Info("Funline DirectAccessControlExecutedNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
        }

        void IFunlineEventsSection.DirectAccessControlExecutedNotification(IDeviceInformation sender, DirectAccessControlEventArguments args)
        {
            DirectAccessControlExecutedNotification(sender, args);
        }

        public void GATAccessButtonPressedNotification(IDeviceInformation sender, ButtonPressedEventArguments args)
        {
            AdapterLog.Info("Funline GATAccessButtonPressedNotification received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
        }

        void IFunlineEventsSection.GATAccessButtonPressedNotification(IDeviceInformation sender, ButtonPressedEventArguments args)
        {
            GATAccessButtonPressedNotification(sender, args);
        }

        public ButtonPressedGATAccessResult GATAccessButtonPressedRequest(IDeviceInformation sender, ButtonPressedEventArguments args)
        {
            AdapterLog.Info("Funline GATAccessButtonPressedRequest received. device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
            // Button presses are accepted without publishing anything.
            return new ButtonPressedGATAccessResult(true, "OK");
        }

        ButtonPressedGATAccessResult IFunlineEventsSection.GATAccessButtonPressedRequest(IDeviceInformation sender, ButtonPressedEventArguments args)
        {
            return GATAccessButtonPressedRequest(sender, args);
        }

        /// <summary>
        /// Shared by both identification callbacks. eventName goes into the log line and into the
        /// EventName field of the JSON.
        /// </summary>
        private static void Publish(IDeviceInformation sender, string uid, string eventName)
        {
            AdapterLog.Info("Funline " + eventName + " received. uid=" + uid + " device=" + GantnerAdapterEventPublisher.DescribeDevice(sender));
            GantnerAdapterEventPublisher.PublishCard(sender, uid, eventName);
        }
    }
}
