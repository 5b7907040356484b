/*
 * Turns a card event into one line of JSON and writes it to a local named pipe. It also supplies
 * the helpers that read device fields for the event sections' log text. PublishCard drops blank
 * UIDs, opens a new outbound pipe client for each event, waits up to 250 ms for a server, writes
 * the line and closes the pipe. Any exception is logged rather than thrown, so the calling device
 * callback carries on. The Read helpers return an empty string for a null sender or a missing
 * extension.
 */
using GAT.Comms.AccessEngine.Data;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace obmeNex
{
    internal static class GantnerAdapterEventPublisher
    {
        private const string PipeName = "tallatro-gantner-adapter-events";

        public static void PublishCard(IDeviceInformation sender, string uid, string eventName)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                AdapterLog.Info("Card event ignored because UID is empty. event=" + eventName + " device=" + DescribeDevice(sender));
                return;
            }

            try
            {
                AdapterLog.Info("Publishing card event. event=" + eventName + " uid=" + uid + " device=" + DescribeDevice(sender));
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.None))
                {
                    // Connect throws a TimeoutException when no server accepts within 250 ms. The
                    // catch below logs it, and the event is lost.
                    pipe.Connect(250);
                    // The encoding is UTF-8 without a byte-order mark. Because leaveOpen is false,
                    // disposing the writer flushes the line and also closes the pipe.
                    using (StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, false))
                    {
                        writer.WriteLine(BuildJson(sender, uid, eventName));
                    }
                }
                AdapterLog.Info("Published card event to pipe. event=" + eventName + " uid=" + uid);
            }
            catch (Exception ex)
            {
                AdapterLog.Error("Card event publish failed. event=" + eventName + " uid=" + uid, ex);
            }
        }

        private static string BuildJson(IDeviceInformation sender, string uid, string eventName)
        {
            // The JSON is built by hand. Every value is a JSON string, including port and address,
            // and the timestamp is taken in UTC at publish time.
            return "{" +
                "\"DeviceUniqueId\":\"" + Escape(ReadDeviceUniqueId(sender)) + "\"," +
                "\"DeviceType\":\"" + Escape(ReadDeviceType(sender)) + "\"," +
                "\"DeviceName\":\"" + Escape(sender == null ? string.Empty : sender.ToString()) + "\"," +
                "\"RemoteLocation\":\"" + Escape(ReadRemoteLocation(sender)) + "\"," +
                "\"SerialNumber\":\"" + Escape(ReadSerialNumber(sender)) + "\"," +
                "\"TcpPort\":\"" + Escape(ReadPort(sender)) + "\"," +
                "\"Address\":\"" + Escape(ReadAddress(sender)) + "\"," +
                "\"Uid\":\"" + Escape(uid) + "\"," +
                "\"EventName\":\"" + Escape(eventName) + "\"," +
                "\"TimestampUtc\":\"" + DateTimeOffset.UtcNow.ToString("O") + "\"" +
                "}";
        }

        internal static string ReadDeviceUniqueId(IDeviceInformation sender)
        {
            // The card-reader section uses this text as its key for each reader, so a null sender
            // shares the empty key.
            return sender == null ? string.Empty : Convert.ToString(sender.UniqueId) ?? string.Empty;
        }

        internal static string ReadDeviceType(IDeviceInformation sender)
        {
            return sender == null ? string.Empty : Convert.ToString(sender.DeviceType) ?? string.Empty;
        }

        internal static string ReadRemoteLocation(IDeviceInformation sender)
        {
            if (sender == null)
            {
                return string.Empty;
            }

            // The first non-null location wins, in the order FunLine, card reader, NetWriter. An
            // extension that is present but has a null location falls through to the next.
            return sender.FunlineDeviceExtension?.RemoteLocation
                ?? sender.CardReaderDeviceExtension?.RemoteLocation
                ?? sender.NetWriterDeviceExtension?.RemoteLocation
                ?? string.Empty;
        }

        internal static string ReadSerialNumber(IDeviceInformation sender)
        {
            if (sender == null)
            {
                return string.Empty;
            }

            return sender.CardReaderDeviceExtension?.SerialNumber
                ?? sender.NetWriterDeviceExtension?.SerialNumber
                ?? string.Empty;
        }

        internal static string ReadPort(IDeviceInformation sender)
        {
            if (sender == null)
            {
                return string.Empty;
            }

            // Unlike the location lookup, the first extension that is present decides. FunLine
            // reports TcpPort, while the other two report RemotePort.
            if (sender.FunlineDeviceExtension != null)
            {
                return Convert.ToString(sender.FunlineDeviceExtension.TcpPort) ?? string.Empty;
            }

            if (sender.CardReaderDeviceExtension != null)
            {
                return Convert.ToString(sender.CardReaderDeviceExtension.RemotePort) ?? string.Empty;
            }

            if (sender.NetWriterDeviceExtension != null)
            {
                return Convert.ToString(sender.NetWriterDeviceExtension.RemotePort) ?? string.Empty;
            }

            return string.Empty;
        }

        internal static string ReadAddress(IDeviceInformation sender)
        {
            // Only FunLine devices give an address. All other devices give an empty string.
            if (sender?.FunlineDeviceExtension == null)
            {
                return string.Empty;
            }

            return Convert.ToString(sender.FunlineDeviceExtension.Address) ?? string.Empty;
        }

        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Backslashes are doubled first. Doing this after the quote step would also double the
            // backslash added before each quote, so a"b would become a\\"b instead of a\"b.
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }

        /// <summary>
        /// A null sender prints "&lt;null&gt;" rather than the row of empty fields the Read helpers
        /// would give.
        /// </summary>
        internal static string DescribeDevice(IDeviceInformation sender)
        {
            if (sender == null)
            {
                return "<null>";
            }

            return "uniqueId=" + ReadDeviceUniqueId(sender) +
                " type=" + ReadDeviceType(sender) +
                " remoteLocation=" + ReadRemoteLocation(sender) +
                " serialNumber=" + ReadSerialNumber(sender) +
                " tcpPort=" + ReadPort(sender) +
                " address=" + ReadAddress(sender) +
                " name=" + sender.ToString();
        }
    }
}
