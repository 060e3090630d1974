/*
 * Reads the current zone state and writes a zone id with its daylight-saving switch.
 */
namespace TimeZoneHelper
{
    public interface IZoneSystem
    {
        ZoneState Read();
        void Write(string id, bool daylightDisabled);
    }
}
