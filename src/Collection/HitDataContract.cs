using System.Globalization;
using System.Linq;
using System.Web;

namespace BusinessIntelligenceCollection.Collection
{
    /// <summary>
    /// Turns a configuration or an event into one hit, form-encoded as name=value pairs joined by
    /// '&amp;'. Enums are written as their numbers. The DeviceID is the encryption key and is never
    /// part of a hit.
    /// </summary>
    internal static class HitDataContract
    {
        internal static string Builder(UserConfiguration config)
        {
            return Join(
                ("TrackID", config.TrackID),
                ("TrackProtocolVer", config.TrackProtocolVer),
                ("ClientRandomUUID", config.ClientRandomUUID),
                ("DeviceUUID", config.DeviceUUID),
                ("DeviceModel", config.DeviceModel),
                ("DeviceProductType", $"{config.DeviceProductType}"),
                ("ManufacturingDate", config.ManufacturingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                ("CallerAppName", config.CallerAppName),
                ("CallerAppVersion", config.CallerAppVersion),
                ("CallerServiceVersion", config.CallerServiceVersion),
                ("CallerOSVersion", config.CallerOSVersion),
                ("UILanguage", config.UILanguage),
                ("GdprFlag", $"{config.GdprFlag}"));
        }

        internal static string Builder(BI_SUBJECTS subject, string category, BI_BEHAVIOR action, BI_PAGES page, string appId, string label, uint count)
        {
            return Join(
                ("subject", $"{subject:D}"),
                ("category", category),
                ("action", $"{action:D}"),
                ("page", $"{page:D}"),
                ("appId", appId),
                ("label", label),
                ("count", $"{count}"));
        }

        private static string Join(params (string name, string value)[] fields)
        {
            return string.Join("&", fields.Select(field => $"{field.name}={HttpUtility.UrlEncode(field.value)}"));
        }
    }
}
