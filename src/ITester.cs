/*
 * Lists the operations the Tester web service exposes: queuing a scenario run, reading, cancelling
 * and resetting batches, a greeting, and setting the screenshot level.
 */
using Common;

namespace Service
{
    public interface ITester
    {
        StatusInfo Run(ExecutionParametersWrapper parameters);

        StatusInfo GetBatchStatus();

        StatusInfo GetNamedBatchStatus(string name);

        StatusInfo CancelBatch();

        StatusInfo NewBatch();

        StatusInfo CancelNamedBatch(string name);

        StatusInfo NewNamedBatch(string name);

        StatusInfo SayHello();

        void SetScreenshotLevel(ScreenshotLevel level);
    }
}
