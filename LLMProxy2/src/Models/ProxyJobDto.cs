/*
 * Wire shape of one proxied HTTP request job. The lowercase property names serialize unchanged
 * under default options, and the body is read according to bodyEncoding, which defaults to utf8.
 */
namespace LLMProxy2.Models;

public class ProxyJobDto
{
    public string clientId { get; set; } = "";
    public string requestId { get; set; } = "";
    public string method { get; set; } = "";
    public string path { get; set; } = "";
    public Dictionary<string, string> headers { get; set; } = new();
    public string bodyEncoding { get; set; } = "utf8";
    public string body { get; set; } = "";
    public string clientIP { get; set; } = "";
    public string pipeline { get; set; } = "";
}
