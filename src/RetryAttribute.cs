using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Extensions;
using Xunit.Sdk;

namespace TestTool
{
    /// <summary>
    /// Stands in for [Fact]: a failing test is run again, up to maxRetries runs in all, and only
    /// the last run's result is reported.
    /// </summary>
    [XunitTestCaseDiscoverer("Xunit.Extensions.RetryFactDiscoverer", "TestTool")]
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RetryAttribute : FactAttribute
    {
        public RetryAttribute(int maxRetries)
        {
            MaxRetries = maxRetries;
        }

        public int MaxRetries { get; private set; }
    }
}

namespace Xunit.Extensions
{
    /// <summary>
    /// Makes one RetryTestCase for each method marked with [Retry].
    /// </summary>
    public class RetryFactDiscoverer : IXunitTestCaseDiscoverer
    {
        private readonly IMessageSink diagnosticMessageSink;

        public RetryFactDiscoverer(IMessageSink diagnosticMessageSink)
        {
            this.diagnosticMessageSink = diagnosticMessageSink;
        }

        public IEnumerable<IXunitTestCase> Discover(ITestFrameworkDiscoveryOptions discoveryOptions, ITestMethod testMethod, IAttributeInfo factAttribute)
        {
            int maxRetries = factAttribute.GetNamedArgument<int>(nameof(TestTool.RetryAttribute.MaxRetries));
            yield return new RetryTestCase(diagnosticMessageSink, discoveryOptions.MethodDisplayOrDefault(),
                                           discoveryOptions.MethodDisplayOptionsOrDefault(), testMethod, maxRetries);
        }
    }

    /// <summary>
    /// Runs the test until it passes or has run maxRetries times. The messages of each run are held
    /// back, and only those of the last run reach the runner.
    /// </summary>
    public class RetryTestCase : XunitTestCase
    {
        private int maxRetries;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Called by the de-serializer; should only be called by deriving classes for de-serialization purposes")]
        public RetryTestCase()
        {
        }

        public RetryTestCase(IMessageSink diagnosticMessageSink, TestMethodDisplay defaultMethodDisplay,
                             TestMethodDisplayOptions defaultMethodDisplayOptions, ITestMethod testMethod, int maxRetries)
            : base(diagnosticMessageSink, defaultMethodDisplay, defaultMethodDisplayOptions, testMethod)
        {
            this.maxRetries = maxRetries;
        }

        public override async Task<RunSummary> RunAsync(IMessageSink diagnosticMessageSink, IMessageBus messageBus, object[] constructorArguments,
                                                        ExceptionAggregator aggregator, CancellationTokenSource cancellationTokenSource)
        {
            for (int run = 1; ; run++)
            {
                HeldMessageBus heldMessageBus = new HeldMessageBus();
                // Each run gets a copy, because a run clears its aggregator; an error from before
                // the test (a fixture that failed) stays in this one and ends the retries.
                RunSummary summary = await base.RunAsync(diagnosticMessageSink, heldMessageBus, constructorArguments, new ExceptionAggregator(aggregator), cancellationTokenSource);
                if (summary.Failed == 0 || run >= maxRetries || aggregator.HasExceptions)
                {
                    heldMessageBus.ForwardTo(messageBus);
                    return summary;
                }
                diagnosticMessageSink.OnMessage(new DiagnosticMessage("{0} failed in run {1} of {2}; running it again", DisplayName, run, maxRetries));
            }
        }

        public override void Serialize(IXunitSerializationInfo data)
        {
            base.Serialize(data);
            data.AddValue("MaxRetries", maxRetries);
        }

        public override void Deserialize(IXunitSerializationInfo data)
        {
            base.Deserialize(data);
            maxRetries = data.GetValue<int>("MaxRetries");
        }

        private class HeldMessageBus : IMessageBus
        {
            private readonly List<IMessageSinkMessage> messages = new List<IMessageSinkMessage>();

            public bool QueueMessage(IMessageSinkMessage message)
            {
                lock (messages)
                {
                    messages.Add(message);
                }
                return true;
            }

            public void ForwardTo(IMessageBus messageBus)
            {
                foreach (IMessageSinkMessage message in messages)
                {
                    messageBus.QueueMessage(message);
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
