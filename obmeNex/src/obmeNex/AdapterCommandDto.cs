using System.Runtime.Serialization;

namespace obmeNex
{
    /// <summary>
    /// One request on the commands pipe. The member names are the JSON names, in the same PascalCase
    /// as the events the adapter publishes.
    /// </summary>
    [DataContract]
    internal sealed class AdapterCommandDto
    {
        [DataMember] public string Command { get; set; }
        [DataMember] public string DeviceId { get; set; }
        [DataMember] public string DirectConnectDeviceId { get; set; }
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public string RemoteLocation { get; set; }
        /// <summary>
        /// Text, not a number. Left blank, it matches any port at the matching remote location.
        /// </summary>
        [DataMember] public string TcpPort { get; set; }
        [DataMember] public string DeviceType { get; set; }
        [DataMember] public bool LedOn { get; set; }
        [DataMember] public string LedColor { get; set; }
        [DataMember] public bool BuzzerOn { get; set; }
        /// <summary>
        /// Clamped to 1..32767 before it reaches the card reader; 0 or absent becomes 1.
        /// </summary>
        [DataMember] public int DurationMs { get; set; }
    }

    /// <summary>
    /// Connected and SerialNumber are set only by getStatus; other replies leave them false and
    /// null.
    /// </summary>
    [DataContract]
    internal sealed class AdapterCommandResponseDto
    {
        [DataMember] public bool Success { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public bool Connected { get; set; }
        [DataMember] public string SerialNumber { get; set; }

        public static AdapterCommandResponseDto Ok()
        {
            // Message is an empty string rather than null, so clients read "" on success.
            return new AdapterCommandResponseDto { Success = true, Message = "" };
        }

        public static AdapterCommandResponseDto Fail(string message)
        {
            return new AdapterCommandResponseDto { Success = false, Message = message };
        }
    }
}
