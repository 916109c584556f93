/*
 * Exercises the queue rules through the static Queues calls. It covers ordering by priority and
 * position, size limits, closed queues, refusal of unknown calls, and CheckCalls dropping expired
 * waiting and lost calls. Each test makes its own queue with a new GUID id, so tests share no
 * queue even though queues are never deleted here.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace PriviTro.Tests
{
    /// <summary>
    /// The rules the queue jobs rest on, through Queues as the program's callers use it.
    /// </summary>
    public class QueueTests
    {
        private static string NewQueue(int size)
        {
            Harness.Start();
            string id = Guid.NewGuid().ToString("N");
            // CreateQueue reports Created on success. A size below 1 gives NotCreated, as the next
            // test shows.
            Assert.Equal(RESULT.Created, Queues.CreateQueue(id, "Queue", size));
            return id;
        }

        private static List<string> Waiting(string queue)
        {
            return Queues.GetCallIDs(queue, Globals.QueueCallType.Queued);
        }

        [Fact]
        public void CallsAreOrderedByTheirPosition()
        {
            string queue = NewQueue(10);
            Assert.Equal(RESULT.OK, Queues.AddCallToQueue(queue, "A", "2"));
            Assert.Equal(RESULT.OK, Queues.AddCallToQueue(queue, "B", "2"));
            Assert.Equal(RESULT.OK, Queues.AddCallToQueue(queue, "C", "1"));
            Assert.Equal(RESULT.OK, Queues.AddCallToQueue(queue, "D", "3"));
            // Added as A, B, C and D with priorities 2, 2, 1 and 3, the calls are ordered C, D, A,
            // B. The two calls of equal priority keep their arrival order.
            Assert.Equal(new List<string> { "C", "D", "A", "B" }, Waiting(queue));

            // A negative offset moves a call toward the front: -1 puts B ahead of A.
            Assert.Equal(RESULT.OK, Queues.MoveCall(queue, "B", -1));
            Assert.Equal(new List<string> { "C", "D", "B", "A" }, Waiting(queue));
            Assert.Equal(RESULT.OK, Queues.MoveCall(queue, "A", -2));
            // A goes two places forward and C one place back, which gives A, D, C, B. Moving the
            // last call further back fails with NotOK.
            Assert.Equal(RESULT.OK, Queues.MoveCall(queue, "C", 1));
            Assert.Equal(new List<string> { "A", "D", "C", "B" }, Waiting(queue));
            Assert.Equal(RESULT.NotOK, Queues.MoveCall(queue, "B", 1));

            // A call without a stored priority stays when a priority 3 call comes after it.
            Queue plain = new Queue(queue, "Queue", 10);
            // A queue built directly is opened by setting its State property before it takes
            // calls.
            plain.SetQueueProperty("State", "Open");
            Assert.Equal(RESULT.OK, plain.AddQueueCall("A", "2"));
            Assert.Equal(RESULT.OK, plain.AddQueueCall("B", "3"));
            Assert.Equal(new List<string> { "A", "B" }, plain.GetAllCallsIDs());
        }

        [Fact]
        public void FullAndClosedQueuesRefuseCalls()
        {
            // A size below 1 makes no queue.
            Assert.Equal(RESULT.NotCreated, Queues.CreateQueue("empty", "Queue", 0));
            // No queue was made, so adding a call to it reports NotFound.
            Assert.Equal(RESULT.NotFound, Queues.AddCallToQueue("empty", "1", "2"));

            string queue = NewQueue(1);
            Assert.Equal(RESULT.OK, Queues.AddCallToQueue(queue, "1", "2"));
            // A queue of size 1 that already holds one call refuses the next one with
            // SizeExceeded.
            Assert.Equal(RESULT.SizeExceeded, Queues.AddCallToQueue(queue, "2", "2"));

            Assert.Equal(RESULT.OK, Queues.CloseQueue(queue));
            Assert.Equal("Closed", Queues.GetQueueProperty(queue, "State", ""));
            Assert.Equal(RESULT.QueueClosed, Queues.AddCallToQueue(queue, "3", "2"));
            Assert.Equal(RESULT.OK, Queues.OpenQueue(queue));
            foreach (string call in new[] { "1", "2", "3" })
            {
                Assert.Equal(RESULT.OK, Queues.RemoveCallFromQueue(queue, call));
            }
            // Once reopened and emptied, the queue of size 1 takes a new call.
            Assert.Equal(RESULT.OK, Queues.AddCallToQueue(queue, "4", "2"));
        }

        [Fact]
        public void UnknownCallsAreRefused()
        {
            string queue = NewQueue(5);
            // Each call-level job on an unknown id fails with NotOK. GetCallProperty instead
            // returns the default it was given.
            Assert.Equal(RESULT.NotOK, Queues.RemoveCallFromQueue(queue, "unknown"));
            Assert.Equal(RESULT.NotOK, Queues.PickupCall(queue, "unknown", "201"));
            Assert.Equal("default", Queues.GetCallProperty(queue, "unknown", "Status", "default"));
        }

        [Fact]
        public void CheckCallsDropsWhatHasExpired()
        {
            string queue = NewQueue(5);
            Queues.AddCallToQueue(queue, "dead", "2");
            Queues.AddCallToQueue(queue, "alive", "2");
            // A trigger time 61 s in the past expires the waiting call, and a LostTime 601 s in
            // the past expires the lost call. One CheckCalls pass removes both and keeps the call
            // that has no times set.
            Queues.SetCallProperty(queue, "dead", "TriggerTime", DateTime.Now.AddSeconds(-61));
            Queues.AddCallToQueue(queue, "lost", "2");
            Queues.SetCallProperty(queue, "lost", "Status", "Lost");
            Queues.SetCallProperty(queue, "lost", "LostTime", DateTime.Now.AddSeconds(-601));

            Queues.CheckCalls(queue);

            Assert.Equal(new List<string> { "alive" }, Waiting(queue));
            Assert.Empty(Queues.GetCallIDs(queue, Globals.QueueCallType.Lost));
        }
    }
}
