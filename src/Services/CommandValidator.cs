/*
 * Checks a GeneratedCommand parsed from model output and returns every problem found as a list of
 * messages; the list is empty when the command passes. An error reported by the model
 * short-circuits all other checks. Otherwise the method, the name, each field and the optional
 * pivot are checked, and errors accumulate rather than stopping at the first one.
 */
using System;
using System.Collections.Generic;
using MelvaVex.Models;

namespace MelvaVex.Services
{
    public sealed class CommandValidator
    {
        public List<string> Validate(GeneratedCommand command)
        {
            var errors = new List<string>();

            // A non-blank Error takes precedence: the list then holds only that message, and
            // nothing else in the command is checked.
            if (!string.Equals(command.Error, null, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(command.Error))
            {
                errors.Add(command.Error!);
                return errors;
            }

            if (command.Method != "GenProfile")
            {
                errors.Add("Method must be GenProfile.");
            }

            if (string.IsNullOrWhiteSpace(command.Name))
            {
                errors.Add("Name is required.");
            }

            if (command.Fields is null || command.Fields.Count == 0)
            {
                errors.Add("At least one field is required.");
            }
            else
            {
                foreach (var field in command.Fields)
                {
                    if (field.Type != "field")
                    {
                        errors.Add("Field type must be 'field'.");
                    }

                    // A field name must contain a dot. When it doesn't, the table and pivot checks
                    // for that field are skipped.
                    if (string.IsNullOrWhiteSpace(field.Name) || !field.Name.Contains('.'))
                    {
                        errors.Add($"Invalid field name: {field.Name}");
                        continue;
                    }

                    var parts = field.Name.Split('.', 2);
                    if (parts.Length != 2)
                    {
                        errors.Add($"Invalid field name format: {field.Name}");
                        continue;
                    }

                    // The part before the first dot must equal Table exactly and case-sensitively.
                    // "Customer.Children" passes with table "Customer" but fails with "customer".
                    if (!string.Equals(parts[0], field.Table, StringComparison.Ordinal))
                    {
                        errors.Add($"Field table mismatch: {field.Name} vs table '{field.Table}'.");
                    }

                    // The pivot is checked inside the field loop, so its messages are added once
                    // for each field that reaches this point. When there are no fields, the pivot
                    // is not checked at all.
                    if (command.Pivot is not null)
                    {
                        if (!string.Equals(command.Pivot.Type, "field", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add("Pivot type must be 'field'.");
                        }

                        if (string.IsNullOrWhiteSpace(command.Pivot.Name) ||
                            !command.Pivot.Name.Contains('.'))
                        {
                            errors.Add("Pivot name must be in format table.field.");
                        }

                        if (!string.IsNullOrWhiteSpace(command.Pivot.Name) &&
                            command.Pivot.Name.Split('.', 2).Length == 2 &&
                            !string.Equals(command.Pivot.Name.Split('.', 2)[0], command.Pivot.Table, StringComparison.Ordinal))
                        {
                            errors.Add("Pivot table must match the table part of pivot name.");
                        }
                    }
                }
            }

            return errors;
        }
    }
}
