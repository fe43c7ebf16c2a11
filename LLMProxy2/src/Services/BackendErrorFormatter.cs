/*
 * Turns a forwarding exception into a status code, an error type and a JSON body. Classify picks
 * the type, and the string overload of Build maps it to 504 or 502 with a message, then serializes
 * an error object carrying customer, backend URL and raw message. The exception overload simply
 * chains the two.
 */
using System.Text.Json;

namespace LLMProxy2.Services;

/// <summary>
/// Classifies backend-forwarding exceptions and formats the structured 502/504 body the gateway
/// returns when a customer's backend is unreachable or times out.
///
/// Without it, a connection refusal would surface as a bare "HTTP 502 error: Network error" with
/// no customer/backend context, easily misread by clients as a model-name problem. The structured
/// body names the customer, the backend URL, and the root cause.
/// </summary>
public static class BackendErrorFormatter
{
    public sealed class Result
    {
        public int StatusCode;
        public string Type = "";
        public string Body = "";
    }

    public static string Classify(Exception ex)
    {
        // Walks the inner-exception chain from the outermost exception inward, so a timeout
        // wrapped in another exception still counts; a timeout or cancellation met before a socket
        // error wins.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is TimeoutException || cur is OperationCanceledException) return "backend_timeout";
            if (cur is System.Net.Sockets.SocketException) return "backend_unreachable";
        }

        // Fallback when no typed exception matched: a lower-cased search of the outer message
        // only, covering English and German phrasings; a null exception gives an empty string and
        // ends as backend_error.
        var msg = (ex?.Message ?? "").ToLowerInvariant();
        // Runs before the refusal test, so a message mentioning both a timeout and a refusal is
        // classified as a timeout.
        if (msg.Contains("timed out") || msg.Contains("timeout") || msg.Contains("zeitüberschreitung")) return "backend_timeout";
        if (msg.Contains("actively refused") || msg.Contains("verweigerte") || msg.Contains("refused") ||
            msg.Contains("connection was refused") || msg.Contains("no connection could be made") ||
            msg.Contains("konnte keine verbindung") || msg.Contains("target machine") ||
            msg.Contains("zielcomputer") || msg.Contains("unreachable") ||
            msg.Contains("nicht erreichbar") || msg.Contains("name or service not known") ||
            msg.Contains("no such host") || msg.Contains("could not be resolved") ||
            msg.Contains("remotename konnte nicht aufgelöst")) return "backend_unreachable";
        return "backend_error";
    }

    public static Result Build(Exception ex, string? customerId, string? backendUrl) =>
        Build(Classify(ex), customerId, backendUrl, ex?.Message ?? "");

    public static Result Build(string type, string? customerId, string? backendUrl, string rawMessage)
    {
        // Blank or null ids and URLs become placeholders, so the message never shows an empty
        // name.
        var cid = string.IsNullOrWhiteSpace(customerId) ? "(unknown)" : customerId.Trim();
        var url = string.IsNullOrWhiteSpace(backendUrl) ? "(not configured)" : backendUrl.Trim();
        int statusCode;
        string detailText;
        switch (type)
        {
            case "backend_timeout":
                statusCode = 504;
                detailText = $"The backend for customer '{cid}' ({url}) did not respond in time. " +
                             "It may be overloaded or still loading a model. This is a backend issue, not a proxy or model-name problem — retry shortly.";
                break;
            case "backend_unreachable":
                statusCode = 502;
                detailText = $"The gateway reached customer '{cid}' but its backend refused/could not be " +
                             $"contacted at {url}. The backend (e.g. LM Studio or the local API) appears " +
                             "to be down or not listening. This is a backend-connectivity issue, NOT a proxy or model-name problem — start the backend and retry.";
                break;
            default:
                statusCode = 502;
                // Any unknown type string is rewritten here, so Result.Type and the body only ever
                // carry one of the three known values.
                type = "backend_error";
                detailText = $"The gateway failed to complete the request against customer '{cid}' backend " +
                             $"({url}). See 'detail' for the underlying error.";
                break;
        }

        // The type is emitted twice, as type and code, with the same value; detail falls back to
        // empty when rawMessage is null.
        var body = JsonSerializer.Serialize(new
        {
            error = new
            {
                type,
                code = type,
                message = detailText,
                customer = cid,
                backend = url,
                detail = rawMessage ?? ""
            }
        });
        return new Result { StatusCode = statusCode, Type = type, Body = body };
    }
}
