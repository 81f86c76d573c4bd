/*
 * Holds one adapter's MAC and IPv4 text; ip stays null without IPv4.
 */
namespace Common.Model
{
    public class AdapterInfo
    {
        public string mac;
        public string ip;
    }
}
