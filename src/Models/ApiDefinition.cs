using System.Collections.Generic;

using System.Text.Json.Nodes;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using static BCommon.BMongoTools;

namespace MelvaVex.Models
{
    /// <summary>
    /// Describes one API method together with its parameter defaults and the rules used to generate
    /// calls.
    /// </summary>
    public sealed class ApiDefinition
    {
        public string Method { get; set; } = "";
        public string Description { get; set; } = "";

        // Parameter defaults (key-value pairs for optional parameters)
        public Dictionary<string, string> Defaults { get; set; } = new();

        // Generation rules (required, forbidden, mutual controls, etc.)
        public List<string> Rules { get; set; } = new();

        // Optional example call
        public object? Example { get; set; }

        public ApiDefinition() { }
    }
}
