/*
 * Runs one body against three generic queue types, each made for string with the constructor
 * argument false. It checks FIFO order, one Enqueued event per Submit, null from an empty queue,
 * and Clear with and without a predicate.
 */
using System;
using BiDiBLib;
using Xunit;

public class MessageQueueTests
{
    [Theory]
    [InlineData(typeof(BiDiBMessageQueue<>))]
    [InlineData(typeof(NetOutMessageQueue<>))]
    [InlineData(typeof(NetOutClientMessageQueue<>))]
    public void Queue_KeepsOrderClearsByCriterionAndSignalsSubmit(Type queueType)
    {
        // dynamic lets the same calls reach the members the three types share.
        dynamic queue = Activator.CreateInstance(queueType.MakeGenericType(typeof(string)), new object[] { false });
        int enqueued = 0;
        queue.Enqueued += (EventHandler)((sender, e) => enqueued++);
        Assert.Null(queue.GetMessage());

        foreach (string item in new[] { "a", "b", "c", "d" }) queue.Submit(item);
        Assert.Equal(4, enqueued);
        Assert.Equal(4, queue.Count());
        Assert.Equal("a", queue.GetMessage());

        // The predicate removes only c; b and d stay, in order.
        queue.Clear(new Func<string, bool>(item => item == "c"));
        Assert.Equal(2, queue.Count());
        Assert.Equal("b", queue.GetMessage());
        Assert.Equal("d", queue.GetMessage());
        Assert.Null(queue.GetMessage());

        queue.Submit("e");
        queue.Clear();
        Assert.Equal(0, queue.Count());
    }
}
