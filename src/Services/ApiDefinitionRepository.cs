/*
 * Loads an API definition by name from a folder of JSON files. Load builds "<name>.json" under the
 * folder given at construction, reads the file and deserializes it into an ApiDefinition, matching
 * property names case-insensitively.
 */
using MelvaVex.Models;
using System;
using System.IO;
using System.Text.Json;

namespace MelvaVex.Services
{
    public sealed class ApiDefinitionRepository
    {
        private readonly string _folderPath;

        public ApiDefinitionRepository(string folderPath)
        {
            _folderPath = folderPath;
        }

        public ApiDefinition Load(string methodName)
        {
            string filePath = Path.Combine(_folderPath, methodName + ".json");
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Definition file not found: " + filePath);
            }

            string json = File.ReadAllText(filePath);

            ApiDefinition definition = JsonSerializer.Deserialize<ApiDefinition>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            // JSON whose text is the literal null deserializes to null, which is turned into an
            // exception so callers never receive null.
            if (definition == null)
            {
                throw new InvalidOperationException("Could not deserialize definition file: " + filePath);
            }

            return definition;
        }
    }
}
