/*
 * Implements Rebus's fail-fast check by passing each call to another IFailFastChecker given at
 * construction and returning its answer unchanged.
 */
using System;
using Rebus.Retry.FailFast;

namespace SAPHub.Bus
{
    class FailFastChecker : IFailFastChecker
    {
        private readonly IFailFastChecker _failFastChecker;

        public FailFastChecker(IFailFastChecker failFastChecker)
        {
            _failFastChecker = failFastChecker;
        }

        public bool ShouldFailFast(string messageId, Exception exception)
        {
            return _failFastChecker.ShouldFailFast(messageId, exception);
        }
    }
}
