/*
 * Holds the backend web service address as a compile-time constant.
 */
namespace MileRa.Utility
{
    static class ConstantItems
    {
        public const string baseURL = "http://192.168.137.1:90/Service1.svc";
    }
}
