/*
 * HTTP methods a request can be sent with; marked serializable.
 */
namespace Engine
{
    [Serializable]
    public enum HttpAction
    {
        GET,
        POST,
        PUT,
        PATCH,
        DELETE,
        TRACE,
        OPTIONS,
        HEAD
    }
}
