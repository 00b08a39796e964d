using System.Threading;
using Common;

namespace ScenarioExample
{
    /// <summary>
    /// Example scenario: waits for "milliseconds" (-1: until its batch is cancelled).
    /// </summary>
    public class Wait : IRunnable
    {
        private int milliseconds;

        public bool Configure(NameValue[] configuration)
        {
            return int.TryParse(configuration.GetValue("milliseconds"), out this.milliseconds);
        }

        public void Run(CancellationToken token)
        {
            token.WaitHandle.WaitOne(this.milliseconds);
            token.ThrowIfCancellationRequested();
        }
    }
}
