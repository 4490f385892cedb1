/*
 * Checks that CustomProfileSorter orders numeric strings by value, before all text, and compares
 * the text without regard to case.
 */
using System;
using MelvaVex.BCommon;
using Xunit;

namespace MelvaVex.Tests
{
    public class CustomProfileSorterTests
    {
        [Fact]
        public void ProfileValuesSortNumbersByValueFirstThenTextWithoutCase()
        {
            object[] values = { "b", "10", "A", "9", "-1.5", "a2" };
            Array.Sort(values, new CustomProfileSorter());
            Assert.Equal(new object[] { "-1.5", "9", "10", "A", "a2", "b" }, values);
        }
    }
}
