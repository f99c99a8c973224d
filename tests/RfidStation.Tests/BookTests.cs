/*
 * Checks that setting OperationResult also raises PropertyChanged for OperationResultName; other
 * notifications are collected too and don't matter.
 */
using System.Collections.Generic;
using RfidStation.Utils.Enums;
using Xunit;

namespace RfidStation.Tests
{
    public class BookTests
    {
        [Fact]
        public void ChangingTheResultRefreshesItsText()
        {
            var book = new Book();
            var changed = new List<string>();
            book.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            book.OperationResult = OperResults.Ok;

            Assert.Contains("OperationResultName", changed);
        }
    }
}
