/*
 * Record carrying one device event, with its site, type, payload map and UTC timestamp.
 */
namespace tallatro_service.Models;

public sealed record DeviceEvent(
    Guid EventId,
    string Source,
    string DeviceId,
    string DeviceType,
    Guid? SiteId,
    string EventType,
    Dictionary<string, object> Payload,
    DateTimeOffset TimestampUtc
);
