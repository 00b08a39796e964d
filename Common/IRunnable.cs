/*
 * Scenario contract: pass/fail Configure from name-value pairs, then cancellable Run.
 */
using System.Threading;

namespace Common
{
    public interface IRunnable
    {
        bool Configure(NameValue[] configuration);

        void Run(CancellationToken token);
    }
}
