namespace Jalnovik.Extensions.Http
{
    /// <summary>
    /// Request methods; members carry default values from 0 (Get) upward, so reordering changes
    /// stored numbers.
    /// </summary>
    public enum RequestHttpMethod
    {
        Get,
        Put,
        Post,
        Delete,
        Head,
        Options,
        Trace,
        Patch,
        Connect
    }
}
