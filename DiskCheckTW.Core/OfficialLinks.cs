/*
 * Holds the program's official site address as one compile-time constant.
 */
namespace DiskCheckTW.Core;

public static class OfficialLinks
{
    public const string OfficialSite = "https://www.vendor.example/diskcheck-tw/";
}
