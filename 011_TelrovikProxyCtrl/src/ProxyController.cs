/*
 * Holds only a settable version string that defaults to "3.0.0".
 */
namespace Telrovik.ProxyCtrl
{
    internal class ProxyController
    {
        public string ProxyVersion { get; set; } = "3.0.0";

        /// <summary>
        /// Empty constructor, so the property initializer alone sets that default.
        /// </summary>
        public ProxyController()
        {
        }
    }
}
