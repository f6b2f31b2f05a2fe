/*
 * Declares the single request call the sender uses to reach the sync API.
 */
namespace ObriZa.AtasSync
{
    public interface ISyncTransport
    {
        SyncHttpResult Send(string method, string path, string idempotencyKey, byte[] body);
    }
}
