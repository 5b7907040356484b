using GAT.Comms.AccessEngine.Data;
using GAT.Comms.Devices.FunLine.EventArguments;
using GAT.Comms.Devices.FunLine.Results;

namespace DemoAdapter {
    public partial class FunlineEventsSection {
        /// <summary>
        /// A button pressed on a GATACCESS terminal; the demo only accepts it.
        /// </summary>
        public void GATAccessButtonPressedNotification(IDeviceInformation sender, ButtonPressedEventArguments args) {
        }

        public ButtonPressedGATAccessResult GATAccessButtonPressedRequest(IDeviceInformation sender, ButtonPressedEventArguments args) {
            return new ButtonPressedGATAccessResult(true, "OK");
        }
    }
}
