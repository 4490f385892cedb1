/*
 * Plain data shapes for a generated command: method, name, a list of fields, an optional pivot
 * field and error text, with each field naming its type, table and value filters.
 */
using System.Collections.Generic;

namespace MelvaVex.Models
{
    public sealed class GeneratedCommand
    {
        public string Method { get; set; } = "";
        public string Name { get; set; } = "";
        public List<GeneratedField> Fields { get; set; } = new();
        /// <summary>
        /// Pivot and Error start null; the other members start empty.
        /// </summary>
        public GeneratedField Pivot { get; set; }
        public string Error { get; set; }

        public GeneratedCommand() { }
    }

    public sealed class GeneratedField
    {
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public string Table { get; set; } = "";
        public List<string> ValueFilter { get; set; } = new();

        public GeneratedField() { }
    }
}
