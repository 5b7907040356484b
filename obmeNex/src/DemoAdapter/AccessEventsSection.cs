using System;
using System.Collections.Generic;
using GAT.Comms.AccessEngine.Data;
using GAT.Comms.Devices.Access;
using GAT.Comms.Devices.Access.EventArguments;
using GAT.Comms.Devices.Access.Results;
using GAT.Utils;

namespace DemoAdapter {
    /// <summary>
    /// This class contains all the "methods" and "notifications" that the access system accepts to communicate with this adapter.
    /// Depending on the "class" of the device connected, methods from AccessEventsSection or FunlineEventsSection will be called.
    /// Please implement at least one of the two classes.
    /// </summary>
    public partial class AccessEventsSection: IAccessEventsSection {
        /// <summary>
        /// Never assigned in the code shown, so it stays false and the fingerprint branch of the
        /// booking request is only reached if something else sets it.
        /// </summary>
        private bool _verifyWithFinterpring;
        /// <summary>
        /// One shared instance is created in the constructor, so IDs drawn in quick succession do
        /// not repeat the same seeded sequence.
        /// </summary>
        private Random _random;
        /// <summary>
        /// Maps the ID handed to the reader for a pending verification to the balance shown once
        /// verification succeeds. Entries are added but never removed here, so the map grows with
        /// every pending booking.
        /// </summary>
        private Dictionary<string, double> _pendingOnlineBookings = new Dictionary<string, double>();

        /// <summary>
        /// Default constructor
        /// </summary>
        public AccessEventsSection() {
            // Seeded from the clock by the framework; created once per section, not per request.
            _random = new Random();
        }

        /// <summary>
        /// Called when a device information message is received by the system (configuration done).
         /// Logic to create device to an existing person could be added here for Unique systems, 
        /// but as persons will be created on arrival, it is recommenndes to maintain this empty.
        /// </summary>
        /// <param name="sender"> Device Information structure </param>
        /// <param name="data"> Data received</param>
        public void DeviceInformationReceivedNotification(IDeviceInformation sender, string data) {
        }	/// <summary>
        /// This method receives the booking from the cardreader. The method must return a BookingResult.		
        /// </summary>
        /// <param name="sender"> Device Information structure </param>
        /// <param name="args">Booking Event Arguments</param>
        /// <returns></returns>
        public BookingGATSTX70Result GATSTX70BookingRequest(IDeviceInformation sender, BookingGATSTX70EventArgs args) { 
            // Every booking is accepted; no field of the arguments is examined.
            var result= new BookingGATSTX70Result { Success = true };
            return result;
        }
        /// <summary>
        /// This method requests the status or authorization of a person(if before booking was not online)
        /// </summary>
        /// <param name="sender">Device Info</param>
        /// <param name="args">booking request request args</param>
        /// <returns></returns>
        public BookingRequestGATSTX70Result GATSTX70BookingRequestRequest(IDeviceInformation sender, BookingRequestGATSTX70EventArgs args) {
            BookingRequestGATSTX70Result result = new BookingRequestGATSTX70Result();
            // Any nonzero value takes the found branch, zero takes the not-found branch.
            var found = 1; //Comment / uncomment for allow/deny 
            // Fixed at zero, so the found branch always reports "Balance: 0" and a pending entry
            // always stores 0.
            double balance = 0;
            if (found != 0) {
                // When set, the answer is deferred: the reader gets Pending plus an ID and must
                // verify a fingerprint before GATSTX70VerifyInfoRequest returns the balance.
                if (_verifyWithFinterpring) {
                    result.State = BookingRequestStates.Pending;
                    result.Info1 = "Please verify";
                    // Next's upper bound is exclusive, so IDs run from 1000 to 9998, which is 8999
                    // possible values.
                    result.ID = _random.Next(1000, 9999).ToString(); ;
                    // Dictionary.Add throws ArgumentException if the drawn ID is already pending,
                    // and since entries are never removed, repeats become likelier as requests
                    // accumulate.
                    _pendingOnlineBookings.Add(result.ID, balance);
                } else {
                    result.State = BookingRequestStates.Found;
                    // Rounds to one decimal, e.g. 12.345 becomes 12.3; the string format follows
                    // the current culture's decimal separator.
                    result.Info1 = "Balance: " + Math.Round(balance,1).ToString();
                }
            } else {
                result.State = BookingRequestStates.NotFound;
                result.Info1 = "Unknown user";

            }
            // Reached by every path with State and Info1 set; ID is set only in the pending case.
            return result;
        }
        /// <summary>
        /// This method requests the id and balance(printed in the ticket ) of a person(if cardreader ticket is enabled)
        /// </summary>
        /// <param name="sender">Device Info</param>
        /// <param name="args">booking balance request request args</param>
        /// <returns></returns>
        public BalancesRequestGATSTX70Result GATSTX70BalancesRequestRequest(IDeviceInformation sender, BalancesRequestGATSTX70EventArgs args) {
            BalancesRequestGATSTX70Result result = new BalancesRequestGATSTX70Result();
            // Fixed demo values; the order of the entries is the order the reader receives them.
            var balances= new string[2] { "0.0" , "80" };
            result.Balances = balances;
            result.State = BalancesStates.Found;
            return result;
        }
        /// <summary>
        /// This method receives the fingerprint enrollment request from the cardreader. The method must return a FingerprintEnrollmentResult.
        /// </summary>
        /// <param name="sender">Device Info</param>
        /// <param name="args">fingerprint request args</param>
        /// <returns></returns>
        public FingerprintEnrollmentGATSTX70Result GATSTX70FingerprintEnrollmentRequest(IDeviceInformation sender, FingerprintEnrollmentGATSTX70EventArgs args) {
            var result = new FingerprintEnrollmentGATSTX70Result();
            bool accepted = true;
            // Always Accepted, since accepted is fixed to true.
            result.State = accepted ? FingerprintEnrollmentStates.Accepted : FingerprintEnrollmentStates.Denied;
            return result;
        }
        /// <summary>
        /// This method receives the request to start or end fingerprint verification from the cardreader. The method must return a FingerprintRequestResult.
        /// </summary>
        /// <param name="sender">Device Info</param>
        /// <param name="args">fingerprint request request args</param>
        /// <returns></returns>
        public FingerprintRequestGATSTX70Result GATSTX70FingerprintRequestRequest(IDeviceInformation sender, FingerprintRequestGATSTX70EventArgs args) {
            FingerprintRequestGATSTX70Result result = new FingerprintRequestGATSTX70Result();
            var id = "1";
            // A new string array holds four nulls, so all four templates are sent as null.
            string[] templates = new string[4];
            result.PersonalID = id;
            result.FIUTemplate1 = templates[0];
            result.FIUTemplate2 = templates[1];
            result.FIUTemplate3 = templates[2];
            result.FIUTemplate4 = templates[3];
            // The request is accepted for personal ID "1" whatever the arguments contain.
            result.State = FingerprintRequestStates.Accepted; 
                return result;
        }
        /// <summary>
        /// This method receives the verification request from the verification check.The method must return a VerifyInfoResult.
        /// </summary>
        /// <param name="sender">Device Info</param>
        /// <param name="args">verification info request args</param>
        /// <returns></returns>
        public VerifyInfoGATSTX70Result GATSTX70VerifyInfoRequest(IDeviceInformation sender, VerifyInfoGATSTX70EventArgs args) {
            VerifyInfoGATSTX70Result result = new VerifyInfoGATSTX70Result();
            // The ID is compared as a string because the pending map is keyed by the string built
            // in GATSTX70BookingRequestRequest; a nonzero Error counts as failure even for a known
            // ID.
            if (_pendingOnlineBookings.ContainsKey(args.ID.ToString()) && args.Error == 0) {
                result.ID = args.ID;
                // The balance stored when the booking went pending, rounded to one decimal. The
                // entry stays in the map afterwards, so the same ID can be verified again.
                result.Info1 = "Balance: " + Math.Round(_pendingOnlineBookings[args.ID.ToString()],1).ToString();
            } else {
                // The ID is echoed back on both paths so the reader can match the answer to its
                // request.
                result.ID = args.ID;
                result.Info1 ="An error happened";
            }
            return result;
        }
        /// <summary>
        /// Called when the connection for controlling the device has lost connection.
        /// </summary>
        /// <param name="sender">Device info (to retrieve info about the terminal)</param>
        public void TerminalConnectionLostNotification(IDeviceInformation sender) { 
        }

        /// <summary>
        /// Called when the connection for controlling the device has been recovered.
        /// </summary>
        /// <param name="sender">Device info (to retrieve info about the terminal)</param>
        public void TerminalConnectionReopenedNotification(IDeviceInformation sender) { }
        /// <summary>
        /// This method receives the notification of a verification registration or error. 
        /// </summary>
        /// <param name="sender">Device Info</param>
        /// <param name="args">fingerprint request args</param>
        /// <returns></returns>
        public void GATSTX70VerifyInfoNotification(IDeviceInformation sender, VerifyInfoGATSTX70EventArgs args) {

         }
        /// <summary>
        /// This method receives the request to start or end fingerprint verification from the cardreader. It is simply a notification
        /// </summary>
        /// <param name="sender">Device Info</param>
        /// <param name="args">fingerprint request request args</param>
        /// <returns></returns>
        public void GATSTX70FingerprintRequestNotification(IDeviceInformation sender, FingerprintRequestGATSTX70EventArgs args) {
        

        }
        /// <summary>
        /// This method receives the fingerprint enrollment request from the cardreader. It is simply a notification
        /// </summary>
        /// <param name="sender">Device Info</param>
        /// <param name="args">fingerprint request args</param>
        /// <returns></returns>
        public void GATSTX70FingerprintEnrollmentNotification(IDeviceInformation sender, FingerprintEnrollmentGATSTX70EventArgs args) {
        }
        /// <summary>
        /// This method receives the notification of the booking from the cardreader.
        /// </summary>
        /// <param name="sender"> Device Information structure </param>
        /// <param name="args">Booking Event Arguments</param>
        /// <returns></returns>
        public void GATSTX70BookingRequestNotification(IDeviceInformation sender, BookingRequestGATSTX70EventArgs args) { }
        /// <summary>
        /// This method receives the notification  of the booking from the cardreader.
        /// </summary>
        /// <param name="sender"> Device Information structure </param>
        /// <param name="args">Booking Event Arguments</param>
        public void GATSTX70BookingNotification(IDeviceInformation sender, BookingGATSTX70EventArgs args) { }
        /// <summary>
        /// This method receives the notification of the booking request to check the state of the person (is allowed?, id found?).
        /// </summary>
        /// <param name="sender"> Device Information structure </param>
        /// <param name="args">Booking request event arguments</param>
        public void GATSTX70BalancesRequestNotification(IDeviceInformation sender, BalancesRequestGATSTX70EventArgs args) { }
        /// <summary>
        /// Called when the CardReader sends a message regarding a changed value in the IOS.
        /// Usually showing QR-Codes to users.
        /// </summary>
        /// <param name="sender">Device Info</param>
        /// <param name="args">Event Argument that provides the identifier (MuxNo) of the component that has been changed.</param>
        public void GATDC7200DoorStateChangedEventNotification(IDeviceInformation sender, DC7200DoorStateChangedEventArguments args) {
        }
    }
}
