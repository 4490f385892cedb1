/*
 * Calls the OpenAI Responses API for the same three jobs: generating a profile command from a
 * plain-English request, explaining an API result, and continuing a chat about it. Every public
 * method passes through CreateTextResponseAsync. That method posts instructions and a single input
 * string with bearer authentication and returns the text of the first message output item. Sizes
 * are bounded in two places: LimitText trims the pieces embedded in an explanation, and each call
 * sets a small output-token cap. CallWithBackoffAsync can wrap a call to retry attempts that fail
 * with rate limiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelvaVex.Models;

namespace MelvaVex.Services
{
    public sealed class OpenAIService
    {
        private readonly HttpClient _httpClient;
        private readonly string _apiKey;
        private readonly string _model;

        public OpenAIService(HttpClient httpClient, string apiKey, string model = "gpt-5.4")
        {
            _httpClient = httpClient;
            _apiKey = apiKey;
            _model = model;
        }

        /// <summary>
        /// Sends one Responses API request and returns its text. Instructions go in their own field
        /// and input is a single string, so any chat history must already be flattened into it.
        /// Output is capped at maxOutputTokens, or 300 when none is given, and verbosity is always
        /// low. A format is added only when textFormat is supplied.
        /// </summary>
        private async Task<string> CreateTextResponseAsync(
    string instructions,
    string input,
    object? textFormat = null,
    double? temperature = null,
    int? maxOutputTokens = null,
    CancellationToken cancellationToken = default)
        {
            const string url = "https://api.openai.com/v1/responses";

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            var body = new Dictionary<string, object?>
            {
                ["model"] = _model,
                ["instructions"] = instructions,
                ["input"] = input,
                ["max_output_tokens"] = maxOutputTokens ?? 300
            };

            if (textFormat is not null)
            {
                body["text"] = new Dictionary<string, object?>
                {
                    ["format"] = textFormat,
                    ["verbosity"] = "low"
                };
            }
            else
            {
                body["text"] = new Dictionary<string, object?>
                {
                    ["verbosity"] = "low"
                };
            }

            // When no temperature is given, the field is left out entirely and the model's default
            // applies.
            if (temperature.HasValue)
            {
                body["temperature"] = temperature.Value;
            }

            request.Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json");

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            string responseText = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"OpenAI API error: {response.StatusCode}\n{responseText}");
            }

            using var document = JsonDocument.Parse(responseText);

            // A successful status can still carry an incomplete response, for example when the
            // output-token cap is reached. Its partial text is not returned; the raw body is
            // thrown instead.
            if (document.RootElement.TryGetProperty("status", out var statusElement) &&
                statusElement.GetString() == "incomplete")
            {
                throw new InvalidOperationException(
                    "OpenAI response was incomplete: " + responseText);
            }

            // The text is the first content item of the first "message" output item. A reasoning
            // model puts a "reasoning" item, which has no content, before it.
            var firstOutput = document.RootElement.GetProperty("output").EnumerateArray()
                .First(item => item.GetProperty("type").GetString() == "message");
            // Only the first content item is read. An output with no message item makes First
            // throw InvalidOperationException.
            var firstContent = firstOutput.GetProperty("content")[0];
            var text = firstContent.GetProperty("text").GetString();

            if (string.IsNullOrWhiteSpace(text))
            {
                throw new InvalidOperationException("OpenAI returned empty text.");
            }

            return text;
        }
        /// <summary>
        /// Unlike the Gemini path, no JSON schema is sent here (textFormat is null). The JSON's
        /// shape therefore depends only on the instructions and prompt, and the 180-token cap must
        /// hold the whole object; if the cap is hit, the incomplete-status check throws.
        /// </summary>
        public async Task<string> GenerateProfileJsonAsync(
            string userRequest,
            ApiDefinition definition,
            CancellationToken cancellationToken = default)
        {
            string instructions = """
You convert plain-English requests into API JSON.

Return JSON only.
Do not return markdown.
Do not explain your answer.
Only produce data that matches the required schema.
Do not include properties not defined in the schema.
""";

            string input = BuildPrompt(userRequest, definition);

            return await CreateTextResponseAsync(
                instructions,
                input,
                textFormat: null,
                temperature: 0.1,
                maxOutputTokens: 180,
                cancellationToken: cancellationToken);
        }

        public async Task<GeneratedCommand> GenerateProfileCommandAsync(
            string userRequest,
            ApiDefinition definition,
            CancellationToken cancellationToken = default)
        {
            string jsonText = await GenerateProfileJsonAsync(userRequest, definition, cancellationToken);

            // Lower-case keys from the model bind to the command's properties through
            // case-insensitive matching. A reply that is not valid JSON throws JsonException.
            var command = JsonSerializer.Deserialize<GeneratedCommand>(
                jsonText,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            if (command is null)
            {
                throw new InvalidOperationException("Could not deserialize generated JSON.");
            }

            return command;
        }

        /// <summary>
        /// Follows the same layout as the Gemini prompt up to the user request. After the request
        /// it appends a section describing the optional pivot object, with type, name, table and an
        /// optional valueFilter.
        /// </summary>
        private static string BuildPrompt(string userRequest, ApiDefinition definition)
        {
            var sb = new StringBuilder();

            sb.AppendLine("You convert plain-English requests into API JSON.");
            sb.AppendLine("Return JSON only.");
            sb.AppendLine("Do not return markdown.");
            sb.AppendLine("Do not explain your answer.");
            sb.AppendLine();

            sb.AppendLine($"Supported method: {definition.Method}");
            sb.AppendLine($"Description: {definition.Description}");
            sb.AppendLine();

            if (definition.Defaults.Count > 0)
            {
                sb.AppendLine("Defaults:");
                foreach (var kv in definition.Defaults)
                {
                    sb.AppendLine($"- {kv.Key} = {kv.Value}");
                }
                sb.AppendLine();
            }

            if (definition.Rules.Count > 0)
            {
                sb.AppendLine("Rules:");
                foreach (var rule in definition.Rules)
                {
                    sb.AppendLine($"- {rule}");
                }
                sb.AppendLine();
            }

            sb.AppendLine("Interpretation guidance:");
            sb.AppendLine("- Generate a sensible profile name.");
            sb.AppendLine("- Only use fields and tables implied by the user request.");
            sb.AppendLine();

            sb.AppendLine("User request:");
            sb.AppendLine(userRequest);

            sb.AppendLine("Supported optional properties:");
            sb.AppendLine("- pivot");
            sb.AppendLine("- If the user asks for a crosstab, pivot, or breakdown by another field, include a pivot object.");
            sb.AppendLine("- pivot must have type, name, table, and optional valueFilter.");
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Returns "" for null and returns whitespace-only text unchanged. Longer text is cut to
        /// maxChars and marked: a 3,500-character response with a limit of 3000 keeps its first
        /// 3000 characters plus "\n\n[Truncated]", so the result can exceed maxChars by the
        /// marker's length.
        /// </summary>
        private static string LimitText(string? text, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text ?? "";

            if (text.Length <= maxChars)
                return text;

            return text.Substring(0, maxChars) + "\n\n[Truncated]";
        }

        /// <summary>
        /// Classifies only by message text: any message containing "429", or "rate_exceeded" in any
        /// letter case, counts as rate limiting.
        /// </summary>
        private static bool IsRateLimitError(Exception ex)
        {
            return ex.Message.Contains("429") ||
                   ex.Message.Contains("rate_exceeded", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Calls action at most four times. After a rate-limit failure on the first, second or
        /// third call, it waits 2, 4 and then 8 seconds before retrying. Other exceptions, and a
        /// rate-limit failure on the fourth call, propagate at once. The waits take no cancellation
        /// token.
        /// </summary>
        private async Task<string> CallWithBackoffAsync(Func<Task<string>> action)
        {
            var delaysMs = new[] { 2000, 4000, 8000, 16000 };

            for (int attempt = 0; attempt < delaysMs.Length; attempt++)
            {
                try
                {
                    return await action();
                }
                catch (Exception ex) when (IsRateLimitError(ex) && attempt < delaysMs.Length - 1)
                {
                    await Task.Delay(delaysMs[attempt]);
                }
            }

            return await action();
        }


        /// <summary>
        /// Each embedded piece is trimmed with LimitText to 500, 1500 and 3000 characters, so a
        /// long API response reaches the model cut short and marked as truncated. A null
        /// commandJson becomes an empty section.
        /// </summary>
        public async Task<string> InterpretResultAsTextAsync(
    string originalUserRequest,
    string? commandJson,
    string apiResponseJson,
    CancellationToken cancellationToken = default)
        {
            string instructions = """
You are explaining an API result.

Use only the command JSON and API response below.
Do not invent facts, IDs, dates, counts, percentages, statuses, field names, or business facts.
If something is not explicitly present, say "This was not provided."
Write:
1. Confirmed facts from the result
2. A cautious interpretation
3. Missing information
Keep the interpretation general and tied to the data.
Do not introduce unrelated examples.
Keep the whole answer under 120 words.
""";

            string input = $"""
Original user request:
{LimitText(originalUserRequest, 500)}

Command executed:
{LimitText(commandJson, 1500)}

API response:
{LimitText(apiResponseJson, 3000)}
""";

            return await CreateTextResponseAsync(
                    instructions,
                    input,
                    textFormat: null,           // plain text
                    temperature: 0.1,
                    maxOutputTokens: 180,
                    cancellationToken: cancellationToken);
        }
        /// <summary>
        /// Flattens the history into one transcript. A Role of "model" in any letter case is
        /// labelled Assistant and every other role User, so Gemini-style histories work here too.
        /// The new message is appended as the last User turn.
        /// </summary>
        public async Task<string> ContinueChatAsync(
    List<(string Role, string Text)> history,
    string newUserMessage,
    CancellationToken cancellationToken = default)
        {
            string instructions = """
You are explaining API results.

Only use the provided conversation context.
Do not invent facts.
Do not introduce unrelated examples.
If the answer is not supported by the conversation, say so clearly.
""";

            var sb = new StringBuilder();

            foreach (var item in history)
            {
                string speaker = item.Role.Equals("model", StringComparison.OrdinalIgnoreCase)
                    ? "Assistant"
                    : "User";

                sb.AppendLine($"{speaker}:");
                sb.AppendLine(item.Text);
                sb.AppendLine();
            }

            sb.AppendLine("User:");
            sb.AppendLine(newUserMessage);

            return await CreateTextResponseAsync(
                instructions,
                sb.ToString(),
                textFormat: null,
                temperature: 0.1,
                maxOutputTokens: 220,
                cancellationToken: cancellationToken);
        }
    }
}
