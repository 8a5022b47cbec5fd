/*
 * Checks how TaskEx's Error and Finally helpers treat a faulted or cancelled task that has no
 * result.
 */
using System;
using System.Threading.Tasks;
using Jalterex.FirmwareUpdater.Tasks;
using Xunit;

namespace Jalterex.FirmwareUpdater.Tests
{
    public class TaskTests
    {
        [Fact]
        public void Error_gives_the_callback_of_a_plain_task_the_exception_itself()
        {
            var fault = new InvalidOperationException();
            Exception seen = null;

            // The callback receives the original exception rather than an AggregateException, and
            // the returned task still faults with it.
            var task = TaskEx.FromException(fault).Error(x => { seen = x; });

            Assert.Same(fault, Assert.Throws<AggregateException>(() => task.Wait()).InnerException);
            Assert.Same(fault, seen);
        }

        [Fact]
        public void Finally_with_a_cleanup_task_keeps_the_fault_or_cancellation_of_a_plain_task()
        {
            var fault = new InvalidOperationException();

            // A cleanup that succeeds must not hide the first task's outcome: the fault keeps its
            // exception and the cancellation stays cancelled.
            var faulted = TaskEx.FromException(fault).Finally(() => TaskEx.Completed);
            var cancelled = TaskEx.Cancelled().Finally(() => TaskEx.Completed);

            Assert.Same(fault, Assert.Throws<AggregateException>(() => faulted.Wait()).InnerException);
            Assert.Throws<AggregateException>(() => cancelled.Wait());
            Assert.True(cancelled.IsCanceled);
        }
    }
}
