/*
 * Response counterpart to ProxyJobDto, sharing its clientId and requestId fields and carrying
 * status, headers and an encoded body.
 */
namespace LLMProxy2.Models;

public class ProxyJobResponseDto
{
    public string clientId { get; set; } = "";
    public string requestId { get; set; } = "";
    public int statusCode { get; set; }
    public Dictionary<string, string> headers { get; set; } = new();
    public string bodyEncoding { get; set; } = "utf8";
    public string body { get; set; } = "";
}
