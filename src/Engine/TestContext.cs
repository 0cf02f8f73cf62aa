namespace Engine
{
    /// <summary>
    /// The response of one finished request, as the tests see it. Binary bodies are kept as text
    /// with a "BASE64:" prefix.
    /// </summary>
    public class TestContext
    {
        public int StatusCode { get; set; }
        public long ResponseTimeMs { get; set; }
        public string ContentType { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
    }
}
