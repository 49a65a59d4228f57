/*
 * Holds the shared service URLs: every API endpoint is built by concatenating onto the base
 * address, while the download address stands on its own.
 */
namespace Belmetra.Client
{
    class Constants
    {
        public static readonly string GALVETIA = "https://vendor.example/2024";
        public static readonly string API_BASE = GALVETIA + "/api/v2/";
        public static readonly string REPORT_URL = API_BASE + "report.php";
        public static readonly string INSTALL_URL = API_BASE + "install.php";
        public static readonly string VERSION_URL = API_BASE + "latestversion.php";
        public static readonly string DOWNLOAD_URL = "https://www.vendor.example/download/";
    }
}
