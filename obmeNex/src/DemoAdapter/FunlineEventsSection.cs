using System;
using GAT.Comms.AccessEngine.Data;
using GAT.Comms.Devices.DataCarriers;
using GAT.Comms.Devices.FunLine.EventArguments;
using GAT.Comms.Devices.FunLine.Results;

namespace DemoAdapter {
    /// <summary>
    /// This class contains all the "methods" and "notifications" that the access system accepts to communicate with this adapter.
    /// Depending on the "class" of the device connected, methods from AccessEventsSection or FunlineEventsSection will be called.
    /// Please implement at least one of the two classes.
    /// </summary>
    public partial class FunlineEventsSection: IFunlineEventsSection {
        /// <summary>
        /// This method receives the identificators of a GATACCESS cardreader
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATAccessEventArguments object</param>
        /// <returns></returns>
        public CardIdentificationGATAccessResult GATAccessCardIdentificationRequest(IDeviceInformation sender, CardIdentificationGATAccessEventArguments args) {
            // A new Random per call is seeded from the clock, so two calls very close together can
            // produce the same locker numbers.
            var r = new Random();
            // Build segment 1 content
            MifareLockerInfo segment_1 = new MifareLockerInfo {
                SubFid = 0x15,
                Reserved = 0x1f,
                LockerOneNumber = (ushort)r.Next(1000, 2000),
                LockerOneInUse = true
            };
            // Build segment 2 content
            MifareLockerInfo segment_2 = new MifareLockerInfo {
                SubFid = 0x16,
                Reserved = 0x20,
                LockerOneNumber = (ushort)r.Next(3000, 4000),
                LockerOneInUse = true,
                ValidFrom = DateTime.Now,
                ExpiryDate = DateTime.Now.AddDays(2),
                FirstUseDate = DateTime.Now.AddDays(-2),
                LastUseDate = DateTime.Now.AddDays(-1),
                LockCounter = 0x08,
                Index = 0x09,
                BatteryStatus = 100
            };

            // Access control: Written locker content to the card.
            CardIdentificationGATAccessResult result = new CardIdentificationGATAccessResult(true, "some text to show on the display") {
                LockerSegmentData1 = segment_1,
                LockerSegmentData2 = segment_2,
                ModeWrite = CardIdentificationGATAccessResult.SubFIDWriteMode.BothSegments
            };
            // The result is constructed with true and the display text; both segments are returned
            // every time regardless of the card presented.
            return result;
        }
        /// <summary>
        /// This method notifies an action has been started to the system
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void GATAccessActionStartedNotification(IDeviceInformation sender, ActionStartedGATAccessEventArguments args) {
        }
        /// <summary>
        /// A Current active transaction is cancelled
        /// </summary>
        public void ActionCancelledNotification(IDeviceInformation sender) {
        }

        /// <summary>
        /// Called to execute a direct access control over the Central Unit
        /// </summary>
        /// <param name="eventArgs">Arguments to perform direct access control.</param>
        public void DirectAccessControlExecutedNotification(IDeviceInformation sender, DirectAccessControlEventArguments args) {
        }
        /// <summary>
        /// This method receives the identificators of a cardreader in vending mode ( 6100 inserted in gat_acccess)
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATVending6100EventArguments object</param>
        /// <returns></returns>
        public CardIdentificationGATVending6100Result GATVending6100CardIdentificationRequest(IDeviceInformation sender, CardIdentificationGATVending6100EventArguments args) {
      
            // Read but not used; every card gets the same answer.
            var cardnumber = args.CardNumber;
            // Build answer content
            return new CardIdentificationGATVending6100Result {
                AvailableCash = 7.0M,
                CardType = GatVending6100CardType.TimeAccountSystem,
                IsAuthorized = true,
                PersonAge = 0,
                PricingModel = GatVending6100Pricing.Default,
                PricingValue = 0,
                Texts = "You have 7€"
            };
        }
        /// <summary>
        /// This method receives the request of cash price and asks to system for deny or accept product ( 6100 inserted in gat_acccess)
        /// </summary>
        /// <param name="eventArguments">ProductVendingGATVending6100EventArguments object</param>
        /// <returns>ProductVendingGATVending6100Result</returns>
        public ProductVendingGATVending6100Result GATVending6100ProductVendingRequest(IDeviceInformation sender, ProductVendingGATVending6100EventArguments eventArguments) {
            // The limit is inclusive: a price of exactly 7.00 is allowed, 7.01 is refused. The
            // price is not deducted, so every purchase is checked against the full 7.0.
            bool enough = eventArguments.Price <= 7.0M;
            // AvailableMoney and OnlineProductPrice are fixed whatever price was requested; only
            // ProductAllowed and Texts depend on it.
            return new ProductVendingGATVending6100Result {
                AvailableMoney = 7.0M,
                OnlineProductPrice = 1.0M,
                ProductAllowed = enough,
                Texts = enough ? "Vending succeeded" : "Not enough credits"
            };

        }
        /// <summary>
        /// This notification shows the card name/type of the Identification request of the device with filter 2 set to 255   ( GAT_Access)
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATAccessEventArguments object</param>
        public void GATAccessCardIdentificationNotification(IDeviceInformation sender, CardIdentificationGATAccessEventArguments args) {
        }
        /// <summary>
        /// This notification shows the card name/type of the Identification request of the device with filter 5 set to 255 ( GAT_Cash)
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATCashEventArguments object</param>
        public void GATCashCardIdentificationNotification(IDeviceInformation sender, CardIdentificationGATCashEventArguments args) {

        }
        /// <summary>
        /// This notification send a message to adam that a cash is collected to trigger the refresh procedure to reload money
        /// </summary>
        /// <param name="eventArguments">CashCollectedEventArguments object structure</param>
        public void GATCashCashCollectedNotification(IDeviceInformation sender, CashCollectedEventArguments args) {

        }
        /// <summary>
        /// This notification send a message to adam that a cash is inserted to trigger the refresh procedure to reload money
        /// </summary>
        /// <param name="eventArguments">CashInsertedEventArguments object structure</param>
        public void GATCashCashInsertNotification(IDeviceInformation sender, CashInsertedEventArguments args) {

        }

        /// <summary>
        /// This notification show that a central action was started
        /// </summary>
        /// <param name="eventArguments"></param>
        public void GATCentralActionStartedNotification(IDeviceInformation sender, ActionStartedGATCentralEventArguments args) {

        }
        /// <summary>
        /// This notification show that a button has been pressed.
        /// </summary>
        /// <param name="eventArguments">ButtonPressedEventArguments  object structure </param>
        public void GATCentralButtonPressedNotification(IDeviceInformation sender, ButtonPressedEventArguments args) {

        }
        /// <summary>
        /// This notification show the card name/type of the Identification request of the device with filter 3 set to 255  ( GATCentral) 
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATCentralEventArguments object</param>
        public void GATCentralCardIdentificationNotification(IDeviceInformation sender, CardIdentificationGATCentralEventArguments args) {

        }
        /// <summary>
        /// This notification received a list of allowed functions
        /// </summary>
        /// <param name="eventArguments">GetPermissionsEventArguments object</param>
        public void GATCentralGetPermissionsNotification(IDeviceInformation sender, GetPermissionsEventArguments args) {
        }
        /// <summary>
        /// This notification received a list of allowed functions
        /// </summary>
        /// <param name="eventArguments">SetPermissionsEventArguments object</param>
        public void GATCentralSetPermissionsNotification(IDeviceInformation sender, SetPermissionsEventArguments args) {
        }
        /// <summary>
        /// This notification show the  requested by the cardreader
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATInfoEventArguments object</param>
        public void GATInfoCardIdentificationNotification(IDeviceInformation sender, CardIdentificationGATInfoEventArguments args) {
        }
        /// <summary>
        /// This notification show when an action was initialized  and the represent description of the type of transaction that start
        /// </summary>
        /// <param name="eventArguments">ActionStartedGATReturnEventArguments object</param>
        public void GATReturnActionStartedNotification(IDeviceInformation sender, ActionStartedGATReturnEventArguments args) {

        }
        /// <summary>
        /// This notification makes the anti-passback or alarm action
        /// </summary>
        /// <param name="eventArguments">This notification show when an action was initialized  and the represent description of the type of transaction that start </param>
        public void GATReturnAlarmFiredNotification(IDeviceInformation sender, AlarmFiredEventArguments args) {
        }
        /// <summary>
        /// This notification show the request card about the identification of a cardreader related to the GAT_Central System   authorized
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATReturnEventArguments object</param>
        public void GATReturnCardIdentificationNotification(IDeviceInformation sender, CardIdentificationGATReturnEventArguments args) {
        }
        /// <summary>
        /// This notification show that a requested action has been started in this gate_time System
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATReturnEventArguments object</param>
        public void GATTimeActionStartedNotification(IDeviceInformation sender, ActionStartedGATTimeEventArguments args) {

        }
        /// <summary>
        /// The CardIdentificationGATTimeEventArguments notification show the card name/type of the Identification request of the device with filter 6 set to 255   (
        /// GAT_Time) 
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATTimeEventArguments object</param>
        public void GATTimeCardIdentificationNotification(IDeviceInformation sender, CardIdentificationGATTimeEventArguments args) {

        }


        /// <summary>
        /// This notification show the card name/type of the Identification request of the device with filter 1 set to 255   (
        /// GAT_Vendo)
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATVendoEventArguments object</param>
        public void GATVendoCardIdentificationNotification(IDeviceInformation sender, CardIdentificationGATVendoEventArguments args) {

        }

        /// <summary>
        /// This notification show the information that happen in the identification phase (message to Display debit-light status)
        /// </summary>
        /// <param name="eventArguments">EventInfoExtendedGATVendoEventArguments object</param>
        public void GATVendoEventInfoExtendedNotification(IDeviceInformation sender, EventInfoExtendedGATVendoEventArguments args) {

        }

        /// <summary>
        /// This notification show the information that happen in the identification phase (message to Display debit-light status)
        /// </summary>
        /// <param name="eventArguments">EventInfoGATVendoEventArguments object</param>
        public void GATVendoEventInfoNotification(IDeviceInformation sender, EventInfoGATVendoEventArguments args) {

        }
        /// <summary>
        /// This notification show the request of fixed action if modus is "forced" or calculated by system if is "Adaptive ".
        /// </summary>
        /// <param name="eventArguments">GetInfoGATVendoEventArguments object</param>
        public void GATVendoGetInfoNotification(IDeviceInformation sender, GetInfoGATVendoEventArguments args) {

        }
        /// <summary>
        /// This notification show the information of a reader that happen in the cycle of communication of the status device ( change value for authorized or not authorized)
        /// </summary>
        /// <param name="eventArguments">ReaderInfoGATVendoEventArguments object</param>
        public void GATVendoReaderInfoNotification(IDeviceInformation sender, ReaderInfoGATVendoEventArguments args) {

        }
        /// <summary>
        /// This notification show the information that happen in the identification phase (show instructions or special advice of the reader)
        /// </summary>
        /// <param name="eventArguments">ReaderStatusGATVendoEventArguments object</param>
        public void GATVendoReaderStatusNotification(IDeviceInformation sender, ReaderStatusGATVendoEventArguments args) {

        }




        /// <summary>
        /// This will be called if a connection has been lost with a funline device.
        /// </summary>
        public void ConnectionLost(IDeviceInformation sender) {
        }

        /// <summary>
        /// This will be called if a connection has been recoverd after a previously lost connection.
        /// </summary>
        public void ConnectionRecovered(IDeviceInformation sender) {
        }

        /// <summary>
        /// This notification tells that the master mode has been transfered to a new computer
        /// </summary>
        public void MasterModeTransfered(IDeviceInformation sender) { }
        /// <summary>
        /// The CardIdentificationGATVending6100EventArguments object contains the card name / type identification request for on the device with filter 4 (
        /// GAT_Vending).
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATVending6100EventArguments object</param>
        public void GATVending6100CardIdentificationNotification(IDeviceInformation sender, CardIdentificationGATVending6100EventArguments args) { }

        /// <summary>
        /// This notification shows the funline device has data received
        /// </summary>
        /// <param name="eventArguments">DataReceivedVending6100ventArguments  object</param>
        public void GATVending6100DataReceivedNotification(IDeviceInformation sender, DataReceivedVending6100EventArguments args) { }

        /// <summary>
        /// This notification shows the funline device has action started
        /// </summary>
        /// <param name="eventArguments">ActionStartedGATVending6100TruggeEventArguments object</param>
        public void GATVending6100TruggeActionStartedNotification(IDeviceInformation sender, ActionStartedGATVending6100TruggeEventArguments args) { }

        /// <summary>
        /// This notification shows the funline device has card identification
        /// </summary>
        /// <param name="eventArguments">CardIdentificationGATVending6100TruggeEventArguments object</param>
        public void GATVending6100TruggeCardIdentificationNotification(IDeviceInformation sender, CardIdentificationGATVending6100TruggeEventArguments args) { }

        /// <summary>
        /// This notification shows that the the Funline system has executed the reservations update and the reservations are ready to be downloaded.
        /// </summary>
        public void BookingsAvailable(IDeviceInformation sender) { }
    }
}
