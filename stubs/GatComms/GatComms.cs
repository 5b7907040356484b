// Stand-in for the GAT.Comms SDK of the Gantner Direct.Connect access engine, which can't be had here.
// It holds only the types and members that the obmeNex adapter and stubs/DirectConnectHost use, written from those callers.
using System;
using System.Collections.Generic;

namespace GAT.Comms.AccessEngine.Data
{
    public enum ManagedDeviceType { GATAccess, GATWriter6000F }

    public class AdapterResult
    {
        public AdapterResult(bool success, int errorCode, string message) { Success = success; ErrorCode = errorCode; Message = message; }
        public bool Success { get; }
        public int ErrorCode { get; }
        public string Message { get; }
    }

    public class DeviceStateInformation { }

    public interface IAccessEngineAdapter
    {
        IFunlineEventsSection FunlineEventSection { get; }
        ICardReaderEventsSection CardReaderEventSection { get; }
        bool AllowsTerminalConfiguration { get; }
        string TerminalConfiguration { get; }
        AdapterResult Initialize(Guid uniqueId, IAccessEngine accessEngine);
        void Start();
        bool SupportsInterfaceVersion(Version interfaceVersion);
        AdapterResult UpdateTerminalConfiguration(string updatedConfiguration);
        IEnumerable<DeviceStateInformation> GetDeviceStates();
    }

    public interface IAccessEngine
    {
        ICardReaderCommandsSection CardReaderCommandsSection { get; }
        IFunlineCommandsSection FunlineCommandsSection { get; }
        INetWriterCommandsSection NetWriterCommandsSection { get; }
        IDeviceInformation CreateFunlineDevice(ManagedDeviceType deviceType, string clientName, string remoteLocation, int tcpPort, byte address, bool isOnline);
        IDeviceInformation CreateCardReaderDevice(ManagedDeviceType deviceType, string clientName, int remotePort, string serialNumber, bool autoScan, string remoteLocation, int arg7);
        bool AddManagedDevice(Guid adapterId, IDeviceInformation device, string name);
        void RemoveManagedDevice(IDeviceInformation device);
    }

    public interface ICardReaderCommandsSection
    {
        object GetDeviceInfo(IDeviceInformation device);
        bool SetRedLEDOn(IDeviceInformation device, short duration);
        bool SetGreenLEDOn(IDeviceInformation device, short duration);
        bool SetBeepOn(IDeviceInformation device, short duration);
        bool OpenDevice(IDeviceInformation device);
        void CloseDevice(IDeviceInformation device);
    }

    public interface IFunlineCommandsSection
    {
        void Start(IDeviceInformation device);
        void Stop(IDeviceInformation device);
        void ExecuteDirectAccessControl(IDeviceInformation device);
    }

    public interface INetWriterCommandsSection
    {
        GAT.Comms.Devices.NetWriter.LockerInfoResult ReadLockerInfo(IDeviceInformation device);
    }

    public interface IDeviceInformation
    {
        string UniqueId { get; }
        ManagedDeviceType DeviceType { get; }
        IFunlinePropertiesSection FunlinePropertiesSection { get; }
        ICardReaderPropertiesSection CardReaderPropertiesSection { get; }
        FunlineDeviceExtension FunlineDeviceExtension { get; }
        CardReaderDeviceExtension CardReaderDeviceExtension { get; }
        NetWriterDeviceExtension NetWriterDeviceExtension { get; }
    }

    public interface IFunlinePropertiesSection { bool IsConnected { get; } }
    public interface ICardReaderPropertiesSection { string DeviceSerialNumber { get; } bool AutoScanEnabled { get; set; } }
    public class FunlineDeviceExtension { public string RemoteLocation { get; set; } public int TcpPort { get; set; } public byte Address { get; set; } }
    public class CardReaderDeviceExtension { public string RemoteLocation { get; set; } public string SerialNumber { get; set; } public int RemotePort { get; set; } }
    public class NetWriterDeviceExtension { public string RemoteLocation { get; set; } public string SerialNumber { get; set; } public int RemotePort { get; set; } }

    public interface IFunlineEventsSection
    {
        GAT.Comms.Devices.FunLine.Results.CardIdentificationGATAccessResult GATAccessCardIdentificationRequest(IDeviceInformation sender, GAT.Comms.Devices.FunLine.EventArguments.CardIdentificationGATAccessEventArguments args);
        void GATAccessCardIdentificationNotification(IDeviceInformation sender, GAT.Comms.Devices.FunLine.EventArguments.CardIdentificationGATAccessEventArguments args);
        void GATAccessActionStartedNotification(IDeviceInformation sender, GAT.Comms.Devices.FunLine.EventArguments.ActionStartedGATAccessEventArguments args);
        void ActionCancelledNotification(IDeviceInformation sender);
        void DirectAccessControlExecutedNotification(IDeviceInformation sender, GAT.Comms.Devices.FunLine.EventArguments.DirectAccessControlEventArguments args);
        void GATAccessButtonPressedNotification(IDeviceInformation sender, GAT.Comms.Devices.FunLine.EventArguments.ButtonPressedEventArguments args);
        GAT.Comms.Devices.FunLine.Results.ButtonPressedGATAccessResult GATAccessButtonPressedRequest(IDeviceInformation sender, GAT.Comms.Devices.FunLine.EventArguments.ButtonPressedEventArguments args);
    }

    public interface IAccessEventsSection
    {
        void TerminalConnectionLostNotification(IDeviceInformation sender);
        void TerminalConnectionReopenedNotification(IDeviceInformation sender);
    }

    public interface ICardReaderEventsSection
    {
        void CardDetectedNotification(IDeviceInformation sender, GAT.Comms.Devices.CardReadersHelper.CardDetectedEventArgs args);
        void CardLostNotification(IDeviceInformation sender);
    }

    public interface INetWriterEventsSection { }

    public interface IMobileEventsSection { }
    public interface IConfigurationEventsSection { }
}

namespace GAT.Comms.Devices.CardReadersHelper
{
    public class CardDetectedEventArgs : EventArgs { public string CardUniqueNumber { get; set; } }
}

namespace GAT.Comms.Devices.G7.Helpers.GatWriter_Helpers
{
    public class CardDetectedEventArgs : EventArgs { public string DataCarrierUID { get; set; } }
}

namespace GAT.Comms.Devices.NetWriter
{
    public class LockerInfoResult { public List<object> LockerSegments { get; set; } }
}

namespace GAT.Comms.Devices.DataCarriers
{
    public class MifareLockerInfo
    {
        public byte SubFid { get; set; }
        public byte Reserved { get; set; }
        public ushort LockerOneNumber { get; set; }
        public bool LockerOneInUse { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime FirstUseDate { get; set; }
        public DateTime LastUseDate { get; set; }
        public byte LockCounter { get; set; }
        public byte Index { get; set; }
        public byte BatteryStatus { get; set; }
    }
}

namespace GAT.Comms.Devices.FunLine.EventArguments
{
    public class CardIdentificationGATAccessEventArguments : EventArgs { public string CardNumber { get; set; } }
    public class ActionStartedGATAccessEventArguments : EventArgs { }
    public class DirectAccessControlEventArguments : EventArgs { }
    public class ButtonPressedEventArguments : EventArgs { }
    public class CardIdentificationGATVending6100EventArguments : EventArgs { public string CardNumber { get; set; } }
    public class ProductVendingGATVending6100EventArguments : EventArgs { public decimal Price { get; set; } }
    public class CardIdentificationGATCashEventArguments : EventArgs { }
    public class CashCollectedEventArguments : EventArgs { }
    public class CashInsertedEventArguments : EventArgs { }
    public class ActionStartedGATCentralEventArguments : EventArgs { }
    public class CardIdentificationGATCentralEventArguments : EventArgs { }
    public class GetPermissionsEventArguments : EventArgs { }
    public class SetPermissionsEventArguments : EventArgs { }
    public class CardIdentificationGATInfoEventArguments : EventArgs { }
    public class ActionStartedGATReturnEventArguments : EventArgs { }
    public class AlarmFiredEventArguments : EventArgs { }
    public class CardIdentificationGATReturnEventArguments : EventArgs { }
    public class ActionStartedGATTimeEventArguments : EventArgs { }
    public class CardIdentificationGATTimeEventArguments : EventArgs { }
    public class CardIdentificationGATVendoEventArguments : EventArgs { }
    public class EventInfoExtendedGATVendoEventArguments : EventArgs { }
    public class EventInfoGATVendoEventArguments : EventArgs { }
    public class GetInfoGATVendoEventArguments : EventArgs { }
    public class ReaderInfoGATVendoEventArguments : EventArgs { }
    public class ReaderStatusGATVendoEventArguments : EventArgs { }
    public class DataReceivedVending6100EventArguments : EventArgs { }
    public class ActionStartedGATVending6100TruggeEventArguments : EventArgs { }
    public class CardIdentificationGATVending6100TruggeEventArguments : EventArgs { }
}

namespace GAT.Comms.Devices.FunLine.Results
{
    public class CardIdentificationGATAccessResult
    {
        public enum SubFIDWriteMode { BothSegments }
        public CardIdentificationGATAccessResult(bool isAuthorized, string texts) { IsAuthorized = isAuthorized; Texts = texts; }
        public bool IsAuthorized { get; set; }
        public string Texts { get; set; }
        public GAT.Comms.Devices.DataCarriers.MifareLockerInfo LockerSegmentData1 { get; set; }
        public GAT.Comms.Devices.DataCarriers.MifareLockerInfo LockerSegmentData2 { get; set; }
        public SubFIDWriteMode ModeWrite { get; set; }
    }
    public class ButtonPressedGATAccessResult
    {
        public ButtonPressedGATAccessResult(bool isAuthorized, string texts) { IsAuthorized = isAuthorized; Texts = texts; }
        public bool IsAuthorized { get; set; }
        public string Texts { get; set; }
    }
    public enum GatVending6100CardType { TimeAccountSystem }
    public enum GatVending6100Pricing { Default }
    public class CardIdentificationGATVending6100Result
    {
        public decimal AvailableCash { get; set; }
        public GatVending6100CardType CardType { get; set; }
        public bool IsAuthorized { get; set; }
        public int PersonAge { get; set; }
        public GatVending6100Pricing PricingModel { get; set; }
        public decimal PricingValue { get; set; }
        public string Texts { get; set; }
    }
    public class ProductVendingGATVending6100Result
    {
        public decimal AvailableMoney { get; set; }
        public decimal OnlineProductPrice { get; set; }
        public bool ProductAllowed { get; set; }
        public string Texts { get; set; }
    }
}

namespace GAT.Comms.Devices.Access
{
    public enum BookingRequestStates { Pending, Found, NotFound }
    public enum BalancesStates { Found }
    public enum FingerprintEnrollmentStates { Accepted, Denied }
    public enum FingerprintRequestStates { Accepted }
}

namespace GAT.Comms.Devices.Access.EventArguments
{
    public class BookingGATSTX70EventArgs : EventArgs { }
    public class BookingRequestGATSTX70EventArgs : EventArgs { }
    public class BalancesRequestGATSTX70EventArgs : EventArgs { }
    public class FingerprintEnrollmentGATSTX70EventArgs : EventArgs { }
    public class FingerprintRequestGATSTX70EventArgs : EventArgs { }
    public class VerifyInfoGATSTX70EventArgs : EventArgs { public int ID { get; set; } public int Error { get; set; } }
    public class DC7200DoorStateChangedEventArguments : EventArgs { }
}

namespace GAT.Comms.Devices.Access.Results
{
    using GAT.Comms.Devices.Access;
    public class BookingGATSTX70Result { public bool Success { get; set; } }
    public class BookingRequestGATSTX70Result { public BookingRequestStates State { get; set; } public string Info1 { get; set; } public string ID { get; set; } }
    public class BalancesRequestGATSTX70Result { public string[] Balances { get; set; } public BalancesStates State { get; set; } }
    public class FingerprintEnrollmentGATSTX70Result { public FingerprintEnrollmentStates State { get; set; } }
    public class FingerprintRequestGATSTX70Result
    {
        public string PersonalID { get; set; }
        public string FIUTemplate1 { get; set; }
        public string FIUTemplate2 { get; set; }
        public string FIUTemplate3 { get; set; }
        public string FIUTemplate4 { get; set; }
        public FingerprintRequestStates State { get; set; }
    }
    public class VerifyInfoGATSTX70Result { public int ID { get; set; } public string Info1 { get; set; } }
}

namespace GAT.Utils
{
    public static class GatUtilsPlaceholder { }
}
