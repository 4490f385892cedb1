/*
 * Checks CommandValidator.Validate, which returns a list of messages that is empty when a command
 * passes. Command and Field build a GenProfile command named p1 whose fields have type "field", so
 * each test breaks only the rules it means to. Tests that use Assert.Equal prove the exact message
 * list, while those that use Assert.Contains allow other messages as well.
 */
using System.Collections.Generic;
using MelvaVex.Models;
using MelvaVex.Services;
using Xunit;

namespace MelvaVex.Tests
{
    public class CommandValidatorTests
    {
        private static GeneratedCommand Command(params GeneratedField[] fields)
        {
            return new GeneratedCommand { Method = "GenProfile", Name = "p1", Fields = new List<GeneratedField>(fields) };
        }

        private static GeneratedField Field(string name, string table)
        {
            return new GeneratedField { Type = "field", Name = name, Table = table };
        }

        [Fact]
        public void AcceptsWellFormedCommand()
        {
            // The pivot may name a different table from the fields, as long as its own name and
            // table agree.
            var command = Command(Field("Customer.Age", "Customer"));
            command.Pivot = Field("Orders.Region", "Orders");
            Assert.Empty(new CommandValidator().Validate(command));
        }

        [Fact]
        public void ModelErrorIsReturnedAlone()
        {
            // Method is wrong here as well, yet only the model's Error text comes back, so a set
            // Error is checked before every other rule.
            var command = new GeneratedCommand { Method = "Other", Error = "cannot do that" };
            Assert.Equal(new[] { "cannot do that" }, new CommandValidator().Validate(command));
        }

        [Fact]
        public void RejectsWrongMethodMissingNameAndNoFields()
        {
            // One call reports all three problems, so validation collects errors and does not stop
            // at the first.
            var errors = new CommandValidator().Validate(new GeneratedCommand { Method = "Stats", Fields = new List<GeneratedField>() });
            Assert.Contains("Method must be GenProfile.", errors);
            Assert.Contains("Name is required.", errors);
            Assert.Contains("At least one field is required.", errors);
        }

        [Fact]
        public void RejectsBadFieldsAndPivot()
        {
            // Both the type and the dotless name are wrong on this one field, and each gives its
            // own message.
            var undotted = Field("Age", "Customer");
            undotted.Type = "value";
            // The name's table part is Customer but Table is Orders, and the message quotes both.
            var command = Command(undotted, Field("Customer.Age", "Orders"));
            // The pivot has no dot, so it fails the table.field format check and not the table
            // match.
            command.Pivot = Field("Region", "Orders");
            var errors = new CommandValidator().Validate(command);
            Assert.Contains("Field type must be 'field'.", errors);
            Assert.Contains("Invalid field name: Age", errors);
            Assert.Contains("Field table mismatch: Customer.Age vs table 'Orders'.", errors);
            Assert.Contains("Pivot name must be in format table.field.", errors);
        }

        [Fact]
        public void PivotTableMustMatchItsOwnName()
        {
            var command = Command(Field("Customer.Age", "Customer"));
            // The name's table part is Orders but Table is Customer; the exact one-message result
            // shows the field itself passes.
            command.Pivot = Field("Orders.Region", "Customer");
            Assert.Equal(new[] { "Pivot table must match the table part of pivot name." }, new CommandValidator().Validate(command));
        }
    }
}
