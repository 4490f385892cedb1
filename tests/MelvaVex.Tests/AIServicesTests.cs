/*
 * Tests the model request path without any network traffic. ReplyHandler sits under the HttpClient
 * given to GeminiService, answers with a fixed reply and records the last request and its body, so
 * each test can check both the outgoing prompt, URL and generation config and the parsed result.
 * ShippedDefinition loads the GenProfile definition from the ApiDefinitions folder beside the test
 * assembly, so the prompt assertions depend on that real rules file. The success test nests
 * CommandJson as the text of the first candidate part. The error test checks that a non-success
 * status surfaces as an InvalidOperationException carrying both the status name and the reply
 * body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelvaVex.Models;
using MelvaVex.Services;
using Xunit;

namespace MelvaVex.Tests
{
    public class AIServicesTests
    {
        /// <summary>
        /// Answers every request with one fixed reply and keeps what was sent, so no request leaves
        /// the process.
        /// </summary>
        private sealed class ReplyHandler : HttpMessageHandler
        {
            private readonly HttpStatusCode _status;
            private readonly string _reply;
            /// <summary>
            /// Request and Body are set by SendAsync and read by the test after the awaited call,
            /// so they hold only the most recent request.
            /// </summary>
            public HttpRequestMessage Request;
            public string Body;

            public ReplyHandler(HttpStatusCode status, string reply)
            {
                _status = status;
                _reply = reply;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Request = request;
                // The content is read as a string so the test can parse the JSON payload later; a
                // request with no content records null.
                Body = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
                return new HttpResponseMessage(_status) { Content = new StringContent(_reply, Encoding.UTF8, "application/json") };
            }
        }

        /// <summary>
        /// One field with a value filter of "1" and "2" and a pivot on Customer.Region, so the
        /// parse test can check each part of GeneratedCommand.
        /// </summary>
        private const string CommandJson =
            "{\"method\":\"GenProfile\",\"name\":\"Children by region\"," +
            "\"fields\":[{\"type\":\"field\",\"name\":\"Customer.Children\",\"table\":\"Customer\",\"valueFilter\":[\"1\",\"2\"]}]," +
            "\"pivot\":{\"type\":\"field\",\"name\":\"Customer.Region\",\"table\":\"Customer\"}}";

        private static ApiDefinition ShippedDefinition()
        {
            return new ApiDefinitionRepository(Path.Combine(AppContext.BaseDirectory, "ApiDefinitions")).Load("GenProfile");
        }

        /// <summary>
        /// Turns the reply into a quoted JSON string literal with its inner quotes escaped, so
        /// CommandJson can sit as the value of "text" inside the reply envelope.
        /// </summary>
        private static string Text(string reply)
        {
            return JsonSerializer.Serialize(reply);
        }

        [Fact]
        public void RepositoryReportsMissingDefinitionFile()
        {
            var repository = new ApiDefinitionRepository(Path.Combine(AppContext.BaseDirectory, "ApiDefinitions"));

            var ex = Assert.Throws<FileNotFoundException>(() => repository.Load("NoSuchMethod"));

            // The expected message is built with Path.Combine, so it holds with either directory
            // separator.
            Assert.Equal("Definition file not found: " + Path.Combine(AppContext.BaseDirectory, "ApiDefinitions", "NoSuchMethod.json"), ex.Message);
        }

        [Fact]
        public async Task GeminiSendsPromptAndParsesCommand()
        {
            // The reply follows the candidates[0].content.parts[0].text shape, with the command
            // JSON carried as a string, not as a nested object.
            var handler = new ReplyHandler(HttpStatusCode.OK,
                "{\"candidates\":[{\"content\":{\"role\":\"model\",\"parts\":[{\"text\":" + Text(CommandJson) + "}]}}]}");
            var service = new GeminiService(new HttpClient(handler), "test-key", "test-model");
            ApiDefinition definition = ShippedDefinition();

            GeneratedCommand command = await service.GenerateProfileCommandAsync("profile children in the customer table by region", definition);

            Assert.Equal(HttpMethod.Post, handler.Request.Method);
            // The model name goes into the path and the key into the query string, so both are
            // checked separately.
            Assert.EndsWith("/models/test-model:generateContent", handler.Request.RequestUri.AbsolutePath);
            Assert.Equal("?key=test-key", handler.Request.RequestUri.Query);
            using var body = JsonDocument.Parse(handler.Body);
            string prompt = body.RootElement.GetProperty("contents")[0].GetProperty("parts")[0].GetProperty("text").GetString();
            Assert.Contains("Supported method: GenProfile", prompt);
            Assert.Contains(definition.Rules[0], prompt);
            // The prompt ends with the user's request followed by Environment.NewLine, so the
            // expected ending depends on the platform's line ending.
            Assert.EndsWith("profile children in the customer table by region" + Environment.NewLine, prompt);
            JsonElement config = body.RootElement.GetProperty("generationConfig");
            Assert.Equal("application/json", config.GetProperty("responseMimeType").GetString());
            // The response schema restricts "method" through an enum whose first entry must be
            // GenProfile.
            Assert.Equal("GenProfile", config.GetProperty("responseJsonSchema").GetProperty("properties").GetProperty("method").GetProperty("enum")[0].GetString());

            Assert.Equal("GenProfile", command.Method);
            Assert.Equal("Children by region", command.Name);
            Assert.Equal("Customer.Children", command.Fields.Single().Name);
            Assert.Equal(new[] { "1", "2" }, command.Fields[0].ValueFilter);
            Assert.Equal("Customer.Region", command.Pivot.Name);
        }

        [Fact]
        public async Task GeminiErrorReplyThrowsWithStatusAndBody()
        {
            var handler = new ReplyHandler(HttpStatusCode.BadRequest, "{\"error\":{\"message\":\"API key not valid\"}}");
            // No model name is given here; only the error path is exercised.
            var service = new GeminiService(new HttpClient(handler), "bad-key");

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => service.GenerateProfileCommandAsync("profile age", ShippedDefinition()));

            Assert.Contains("BadRequest", ex.Message);
            Assert.Contains("API key not valid", ex.Message);
        }
    }
}
