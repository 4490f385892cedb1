/*
 * Sends text to the Anthropic messages endpoint and returns the model's reply. Both public methods
 * build a system prompt and a list of role/content messages, clipping each piece of text with
 * LimitText. They hand these to CreateMessageAsync, which posts one JSON request and extracts the
 * text of the first content block. InterpretResultsAsTextAsync asks for statistics on a single
 * message made of the user's request, the executed command and CSV output, while ContinueChatAsync
 * replays an earlier conversation plus a new question. A failing HTTP status or an empty reply
 * surfaces as an exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelvaVex.Services
{
    public sealed class ClaudeService
    {
        private readonly HttpClient _httpClient;
        private readonly string _apiKey;
        private readonly string _model;

        public ClaudeService(HttpClient httpClient, string apiKey, string model = "claude-sonnet-4-5")
        {
            _httpClient = httpClient;
            _apiKey = apiKey;
            _model = model;
        }
        /// <summary>
        /// Clips text to maxChars characters and appends a truncation marker, so a 5,000-character
        /// CSV with a limit of 3,500 keeps its first 3,500 characters. Null becomes an empty
        /// string, while whitespace-only text is returned unchanged.
        /// </summary>
        private static string LimitText(string text, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text ?? "";
            }

            if (text.Length <= maxChars)
            {
                return text;
            }

            return text.Substring(0, maxChars) + "\n\n[Truncated]";
        }
        private async Task<string> CreateMessageAsync(string systemPrompt,
            List<object> messages, int maxTokens = 700,
            CancellationToken cancellationToken = default)
        {
            // The key is checked before any request is built, so a missing key fails without a
            // network call.
            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                throw new Exception("ANTHROPIC_API_KEY is null or empty");
            }

            string url = "https://api.anthropic.com/v1/messages";

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("x-api-key", _apiKey);
            request.Headers.Add("anthropic-version", "2023-06-01");

            var body = new
            {
                model = this._model,
                max_tokens = maxTokens,
                system = systemPrompt,
                messages = messages
            };

            string json = JsonSerializer.Serialize(body);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // The body is read before the status check so that the error message can include the
            // service's response text.
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            string responseJson = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Claude API error: {response.StatusCode}\n{responseJson}");
            }

            using JsonDocument doc = JsonDocument.Parse(responseJson);

            // Hitting the token limit only writes a console line, and the partial text is still
            // returned.
            if (doc.RootElement.TryGetProperty("stop_reason", out var stopReason) &&
                stopReason.GetString() == "max_tokens")
            {
                Console.WriteLine("Claude response was truncated because max_tokens was reached.");
            }

            var content = doc.RootElement.GetProperty("content");

            if (content.GetArrayLength() == 0)
            {
                throw new InvalidOperationException("Claude returned empty content.");
            }

            // Only the first content block is used, and if it has no text property, GetProperty
            // throws.
            var first = content[0];
            string text = first.GetProperty("text").GetString();

            if (string.IsNullOrWhiteSpace(text))
            {
                throw new InvalidOperationException("Claude returned empty text.");
            }

            return text;
        }

        public async Task<string> InterpretResultsAsTextAsync(string originalUserRequest,
            string commandJson, string csvText, CancellationToken cancellationToken = default)
        {
            string systemPrompt = "describe any useful statistics about the CSV data provided";

            // Each section has its own character limit (400, 1,200 and 3,500), which keeps the
            // request bounded whatever the size of the CSV.
            string userText = $@"Original user request:
{LimitText(originalUserRequest ?? string.Empty, 400)}

Command executed:
{LimitText(commandJson ?? string.Empty, 1200)}

CSV data:
{LimitText(csvText ?? string.Empty, 3500)}";
            var messages = new List<object>
            {
                new { role = "user", content = userText }
            };

            return await CreateMessageAsync(systemPrompt, messages, 600, cancellationToken);
        }

        public async Task<string> ContinueChatAsync(List<(string role, string text)> history,
            string newUserMessage, CancellationToken cancellationToken = default)
        {
            string systemPrompt = @"You are helping the user understand a previously returned API result.
Do not make up facts that cannot be supported by the returned API results.
If you cannot say anything verifying then say you cannot provide any relevant comments.
Stay grounded in the conversation context.
Do not invent facts or introduce unrelated examples.
If the answer is not supported by the conversation, say so clearly.
Keep the answer concise and useful.";

            var messages = new List<object>();

            foreach (var item in history)
            {
                // Entries whose role is "model" in any letter case become assistant turns, and
                // every other role is sent as user.
                string role = item.role.Equals("model", StringComparison.OrdinalIgnoreCase) ? "assistant" : "user";

                messages.Add(new
                {
                    role = role,
                    content = LimitText(item.text, 1200)
                });
            }

            // The new question is added last, so the request always ends with a user turn.
            messages.Add(new
            {
                role = "user",
                content = LimitText(newUserMessage, 600)
            });

            return await CreateMessageAsync(systemPrompt, messages, 800, cancellationToken);
        }


    }
}
