/*
 * Holds the version and app identifier sent with each conversion request.
 */
namespace PrileDor
{
    public static class Const
    {
        public static readonly string ProductVersion = "1.21.0324.48863";
        public static readonly string AppID = "<APP_ID>";
    }
}
