/*
 * An enumeration with no named members, so zero is its only meaningful value.
 */
namespace ServerModels
{
    internal enum ServerStatusCode
    {
    }
}
