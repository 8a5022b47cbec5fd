/*
 * Carries the notifications of a flash run: Started and Finished bracket the whole operation, and
 * Notification carries each step's start, progress, completion, failure or error. Execute wraps
 * one step so it yields one start notification followed by exactly one outcome notification.
 */
using System;

namespace Jalterex.FirmwareUpdater.Operations.Flash
{
    public sealed class FlashOperationEvents
    {
        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers does not
        /// throw a NullReferenceException.
        /// </summary>
        public event EventHandler Started = (c, e) => { };

        public event EventHandler Finished = (c, e) => { };

        public event EventHandler<FlashOperationEventArgs> Notification = (c, e) => { };

        /// <summary>
        /// Runs the step delegate: true raises Completed and false raises Failed; an exception
        /// raises Error with that exception and returns false instead of propagating.
        /// </summary>
        public Boolean Execute(FlashOperationState state, Func<Boolean> execute)
        {
            RaiseStart(state);

            try
            {
                var result = execute.Invoke();

                if (result == true)
                {
                    RaiseCompleted(state);
                }
                else
                {
                    RaiseFailed(state);
                }

                return result;
            }
                #region Catch Exceptions
            catch (Exception ex)
            {
                RaiseError(state, ex);

                return false;
            }
                #endregion
        }


        public void RaiseStarted()
        {
            Started(this, EventArgs.Empty);
        }

        public void RaiseFinished()
        {
            Finished(this, EventArgs.Empty);
        }

        public void RaiseError(FlashOperationState state, Exception exception)
        {
            Notification(this, new FlashOperationErrorEventArgs(state, exception));
        }

        public void RaiseProgress(FlashOperationState state, Int32 index, Int32 count)
        {
            Notification(this, new FlashOperationProgressEventArgs(state, index, count));
        }

        public void RaiseStart(FlashOperationState state)
        {
            Notification(this, new FlashOperationStartEventArgs(state));
        }

        public void RaiseCompleted(FlashOperationState state)
        {
            Notification(this, new FlashOperationCompletedEventArgs(state));
        }

        public void RaiseFailed(FlashOperationState state)
        {
            Notification(this, new FlashOperationFailedEventArgs(state));
        }
    }
}
