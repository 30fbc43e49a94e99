/*
 * Sends a chat conversation to a hosted language-model API and returns the reply text. Public
 * callers go through SendAsync, which demands a key and a model, while other code in the assembly
 * can call PostAsync directly with no key. PostAsync uses the native Anthropic request for the
 * "claude" provider and the chat-completions request for every other provider. Both request
 * builders share one static HttpClient, route their URL through AppSettings.ServiceUrl, and turn a
 * non-success status into an exception that quotes a trimmed response body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using HeroscapeCardManager.Models;

namespace HeroscapeCardManager.Services
{
    /// <summary>
    /// One conversation turn; with no values set it is a user turn with empty text.
    /// </summary>
    public class ChatMessage
    {
        public string Role { get; set; } = "user";
        public string Content { get; set; } = "";
        public object? Parts { get; set; } // content parts (text + image) sent instead of Content
    }

    public static class AiChatService
    {
        /// <summary>
        /// One client is shared by every request so connections are reused; a call that runs past
        /// the 120-second timeout ends in a cancellation exception from HttpClient instead of a
        /// reply.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        // Sends a conversation and returns the model's reply.
        public static async Task<string> SendAsync(string provider, string apiKey,
            string model, string systemPrompt, List<ChatMessage> messages)
        {
            // A whitespace-only key or model counts as missing; these checks happen only here, so
            // PostAsync callers skip them.
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException("No API key saved. Enter your key and Save first.");
            if (string.IsNullOrWhiteSpace(model))
                throw new InvalidOperationException("No model set. Enter a model id and Save first.");

            return await PostAsync(provider, apiKey, model, systemPrompt, messages);
        }

        // The request itself; the card scan also comes here (its free and premium scans carry no key).
        internal static Task<string> PostAsync(string provider, string? apiKey,
            string model, string systemPrompt, List<ChatMessage> messages)
        {
            // The match is exact and case-sensitive, so "Claude" or any unknown provider falls
            // through to the chat-completions path.
            if (provider == "claude")
                return SendAnthropicAsync(apiKey, model, systemPrompt, messages);

            return SendOpenAiShapeAsync(provider, apiKey, model, systemPrompt, messages);
        }

        // Gemini + OpenAI share the chat-completions shape.
        private static async Task<string> SendOpenAiShapeAsync(string provider, string? apiKey,
            string model, string systemPrompt, List<ChatMessage> messages)
        {
            // Only "gemini" selects the Google endpoint; "openai" and any other value use the
            // OpenAI one, and either is redirected to the same path on ServiceBaseUrl when that is
            // set.
            string url = AppSettings.ServiceUrl(provider == "gemini"
                ? "https://generativelanguage.googleapis.com/v1beta/openai/chat/completions"
                : "https://api.openai.com/v1/chat/completions");

            var msgList = new List<object>();
            // A blank system prompt is left out rather than sent as an empty system turn.
            if (!string.IsNullOrWhiteSpace(systemPrompt))
                msgList.Add(new { role = "system", content = systemPrompt });
            foreach (var m in messages)
                msgList.Add(new { role = m.Role, content = m.Parts ?? m.Content });

            var body = new { model = model, messages = msgList };
            string json = JsonSerializer.Serialize(body);

            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // A null or empty key sends no Authorization header, which is how keyless
                // PostAsync callers reach the service.
                if (!string.IsNullOrEmpty(apiKey))
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var resp = await Http.SendAsync(req))
                {
                    // The body is read before the status check so an error response can be quoted
                    // in the exception.
                    string raw = await resp.Content.ReadAsStringAsync();
                    if (!resp.IsSuccessStatusCode)
                        throw new Exception($"{(int)resp.StatusCode} {resp.ReasonPhrase}: {Truncate(raw, 400)}");

                    using (JsonDocument doc = JsonDocument.Parse(raw))
                    {
                        // Only the first choice is used; an empty choices array or a missing
                        // property throws instead of returning empty text, and a null content
                        // becomes an empty string.
                        return doc.RootElement
                            .GetProperty("choices")[0]
                            .GetProperty("message")
                            .GetProperty("content")
                            .GetString() ?? "";
                    }
                }
            }
        }

        // ─── Anthropic native ───
        private static async Task<string> SendAnthropicAsync(string? apiKey, string model,
            string systemPrompt, List<ChatMessage> messages)
        {
            var msgList = new List<object>();
            foreach (var m in messages)
                msgList.Add(new { role = m.Role, content = m.Parts ?? m.Content });

            // Two anonymous shapes, cast to object so the conditional compiles, keep the system
            // field out of the JSON entirely when the prompt is blank; max_tokens caps the reply
            // length.
            object body = string.IsNullOrWhiteSpace(systemPrompt)
                ? new { model = model, max_tokens = 16384, messages = msgList }
                : (object)new { model = model, max_tokens = 16384, system = systemPrompt, messages = msgList };

            string json = JsonSerializer.Serialize(body);
            string url = AppSettings.ServiceUrl("https://api.anthropic.com/v1/messages");

            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                if (!string.IsNullOrEmpty(apiKey))
                    req.Headers.TryAddWithoutValidation("x-api-key", apiKey);
                // The version header is sent on every request, with or without a key.
                req.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var resp = await Http.SendAsync(req))
                {
                    string raw = await resp.Content.ReadAsStringAsync();
                    if (!resp.IsSuccessStatusCode)
                        throw new Exception($"{(int)resp.StatusCode} {resp.ReasonPhrase}: {Truncate(raw, 400)}");

                    using (JsonDocument doc = JsonDocument.Parse(raw))
                    {
                        var sb = new StringBuilder();
                        // The reply is a list of typed blocks; text blocks are joined in order
                        // with no separator, and every other block type is skipped.
                        foreach (var part in doc.RootElement.GetProperty("content").EnumerateArray())
                        {
                            if (part.TryGetProperty("type", out var t) && t.GetString() == "text")
                                sb.Append(part.GetProperty("text").GetString());
                        }

                        // If the token cap was hit, the answer is cut off — say so plainly
                        // instead of leaving it to end mid-sentence.
                        if (doc.RootElement.TryGetProperty("stop_reason", out var sr)
                            && sr.GetString() == "max_tokens")
                            sb.Append("\n\n[Response was cut off - it reached the length limit. Ask a shorter question, or ask it to continue.]");

                        return sb.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Used for error messages. Null or empty input comes back unchanged; a 500-character body
        /// with max 400 returns its first 400 characters plus an ellipsis, 401 characters in all.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }
    }
}
