/*
 * Declares a client with a settable database path plus read-only person and user names.
 */
namespace EDODB
{
    interface IDBClient
    {
        string DBPath { get; set; }
        string Person { get; }
        string Username { get; }
    }
}
