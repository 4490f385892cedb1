/*
 * Calls the Gemini generateContent endpoint for three jobs: turning a plain-English request into a
 * profile command, explaining a command's API result in prose, and continuing a chat about such
 * results. Each public method builds a JSON body of contents plus generation settings and posts it
 * with the shared HttpClient. It throws InvalidOperationException on a non-success status and
 * otherwise returns the text of the first part of the first candidate. GenerateProfileCommandAsync
 * adds deserialization into GeneratedCommand on top of GenerateProfileJsonAsync, and BuildPrompt
 * supplies the prompt for both. The service keeps no conversation state; the caller passes chat
 * history in on every call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelvaVex.Models;

namespace MelvaVex.Services
{
    public sealed class GeminiService
    {
        private readonly HttpClient _httpClient;
        private readonly string _apiKey;
        private readonly string _model;

        /// <summary>
        /// The key travels as the "key" query parameter of every request URL. The model name is
        /// placed in the URL path, so it must be a model id the endpoint accepts.
        /// </summary>
        public GeminiService(HttpClient httpClient, string apiKey, string model = "gemini-2.5-flash")
        {
            _httpClient = httpClient;
            _apiKey = apiKey;
            _model = model;
        }

        public async Task<string> GenerateProfileJsonAsync(
            string userRequest,
            ApiDefinition definition,
            CancellationToken cancellationToken = default)
        {
            string url =
                $"https://generativelanguage.googleapis.com/v1beta/models/{_model}:generateContent?key={_apiKey}";

            string prompt = BuildPrompt(userRequest, definition);

            // Response schema in Gemini's form, with upper-case type names. It limits method to
            // "GenProfile" and each field's type to "field". It also includes an error string,
            // which CommandValidator treats as grounds to reject the whole command.
            var schema = new
            {
                type = "OBJECT",
                properties = new
                {
                    method = new { type = "STRING", @enum = new[] { "GenProfile" } },
                    name = new { type = "STRING" },
                    fields = new
                    {
                        type = "ARRAY",
                        items = new
                        {
                            type = "OBJECT",
                            properties = new
                            {
                                type = new { type = "STRING", @enum = new[] { "field" } },
                                name = new { type = "STRING" },
                                table = new { type = "STRING" }
                            },
                            required = new[] { "type", "name", "table" }
                        }
                    },
                    error = new { type = "STRING" }
                },
                required = new[] { "method", "name", "fields" },
                nullable_fields = new[] { "method", "name", "fields", "error" }
            };

            // contents holds a single user turn that carries the whole prompt. responseMimeType
            // and responseJsonSchema request JSON output matching the schema, and the low
            // temperature keeps repeated runs close together.
            var body = new Dictionary<string, object?>
            {
                ["contents"] = new object[]
                {
                    new
                    {
                        role = "user",
                        parts = new object[]
                        {
                            new { text = prompt }
                        }
                    }
                },
                ["generationConfig"] = new
                {
                    temperature = 0.1,
                    responseMimeType = "application/json",
                    responseJsonSchema = schema
                }
            };


            string json = JsonSerializer.Serialize(body);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await _httpClient.PostAsync(url, content, cancellationToken);
            string responseText = await response.Content.ReadAsStringAsync(cancellationToken);

            // The error body is kept in the exception message, so the API's own explanation
            // reaches the caller.
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Gemini API error: {response.StatusCode}\n{responseText}");
            }

            // Reads candidates[0].content.parts[0].text. A missing property throws
            // KeyNotFoundException and an empty array throws from the indexer, so a reply with no
            // candidates surfaces as an exception rather than as null.
            using var document = JsonDocument.Parse(responseText);
            string? result = document
                .RootElement
                .GetProperty("candidates")[0]
                .GetProperty("content")
                .GetProperty("parts")[0]
                .GetProperty("text")
                .GetString();

            // Blank text is also treated as a failure, so a successful call never returns blank
            // text.
            if (string.IsNullOrWhiteSpace(result))
            {
                throw new InvalidOperationException("Gemini returned an empty response.");
            }

            return result;
        }

        public async Task<GeneratedCommand> GenerateProfileCommandAsync(
            string userRequest,
            ApiDefinition definition,
            CancellationToken cancellationToken = default)
        {
            string jsonText = await GenerateProfileJsonAsync(userRequest, definition, cancellationToken);

            // Case-insensitive matching lets the schema's lower-case keys, such as method and
            // fields, bind to the command's properties. Nothing here checks the values;
            // CommandValidator.Validate performs those checks on a GeneratedCommand.
            var command = JsonSerializer.Deserialize<GeneratedCommand>(
                jsonText,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            // Deserialize returns null only for the JSON literal null; malformed JSON throws
            // JsonException instead.
            if (command is null)
            {
                throw new InvalidOperationException("Could not deserialize generated JSON.");
            }

            return command;
        }

        /// <summary>
        /// Assembles the prompt in a fixed order: role and output rules, the method and description
        /// from the definition, optional defaults and rules, naming hints, and the user's request
        /// last. Defaults and Rules are read through Count, so both must be non-null; an empty one
        /// leaves out its heading.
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
            sb.AppendLine("- If the user says 'customer table', use table 'Customer'.");
            sb.AppendLine("- If the user says 'children', infer field 'Children'.");
            sb.AppendLine("- Generate a sensible profile name.");
            sb.AppendLine();

            sb.AppendLine("User request:");
            sb.AppendLine(userRequest);

            return sb.ToString();
        }

        /// <summary>
        /// Asks for a prose explanation of an executed command. No schema or JSON mime type is set,
        /// so the reply is free text, and the temperature is slightly higher than for profile
        /// generation. The request, command and response are embedded verbatim, with no length
        /// limit.
        /// </summary>
        public async Task<string> InterpretResultAsTextAsync(
    string originalUserRequest,
    string commandJson,
    string apiResponseJson,
    CancellationToken cancellationToken = default)
        {
            string url =
                $"https://generativelanguage.googleapis.com/v1beta/models/{_model}:generateContent?key={_apiKey}";

            string prompt = $"""

You are explaining an API result.

Use only the command JSON and API response below.
Do not invent IDs, dates, counts, percentages, carriers, statuses, field names, or business facts.
If something is not explicitly present, say "This was not provided."
Write:
1. Confirmed facts from the result
2. A cautious interpretation
3. Missing information
Keep the interpretation general and tied to the data.

Original user request:
{originalUserRequest}

Command executed:
{commandJson}

API response:
{apiResponseJson}

""";

            var body = new
            {
                contents = new object[]
                {
            new
            {
                role = "user",
                parts = new object[]
                {
                    new { text = prompt }
                }
            }
                },
                generationConfig = new
                {
                    temperature = 0.2
                }
            };

            string json = JsonSerializer.Serialize(body);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await _httpClient.PostAsync(url, content, cancellationToken);
            string responseText = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Gemini API error: {response.StatusCode}\n{responseText}");
            }

            using var document = JsonDocument.Parse(responseText);

            string? result = document
                .RootElement
                .GetProperty("candidates")[0]
                .GetProperty("content")
                .GetProperty("parts")[0]
                .GetProperty("text")
                .GetString();

            if (string.IsNullOrWhiteSpace(result))
            {
                throw new InvalidOperationException("Gemini returned an empty interpretation.");
            }

            return result;
        }

        /// <summary>
        /// Sends the earlier turns in order, then the new user message, with the system instruction
        /// kept separate from the turns. Each history Role is passed through unchanged, so entries
        /// must use role names Gemini accepts, such as "user" and "model".
        /// </summary>
        public async Task<string> ContinueChatAsync(
    List<(string Role, string Text)> history,
    string newUserMessage,
    CancellationToken cancellationToken = default)
        {
            string url =
                $"https://generativelanguage.googleapis.com/v1beta/models/{_model}:generateContent?key={_apiKey}";

            var contents = new List<object>();

            foreach (var item in history)
            {
                contents.Add(new
                {
                    role = item.Role,
                    parts = new object[]
                    {
                new { text = item.Text }
                    }
                });
            }

            contents.Add(new
            {
                role = "user",
                parts = new object[]
                {
            new { text = newUserMessage }
                }
            });

            var body = new
            {
                contents = contents,
                systemInstruction = new
                {
                    parts = new object[]
                    {
                new { text = "You are explaining API results. Only use the provided data. Do not invent facts." }
                    }
                },
                generationConfig = new
                {
                    temperature = 0.3
                }
            };

            string json = System.Text.Json.JsonSerializer.Serialize(body);

            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var response = await _httpClient.PostAsync(url, content, cancellationToken);
            string responseText = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Gemini API error: {response.StatusCode}\n{responseText}");
            }

            using var document = System.Text.Json.JsonDocument.Parse(responseText);

            string? result = document
                .RootElement
                .GetProperty("candidates")[0]
                .GetProperty("content")
                .GetProperty("parts")[0]
                .GetProperty("text")
                .GetString();

            if (string.IsNullOrWhiteSpace(result))
            {
                throw new InvalidOperationException("Empty response");
            }

            return result;
        }
    }
}
