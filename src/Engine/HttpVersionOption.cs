/*
 * Choice of HTTP protocol version: automatic, or a fixed 1.1, 2 or 3.
 */
namespace Engine
{
    public enum HttpVersionOption
    {
        Auto,
        Http11,
        Http20,
        Http30
    }
}
