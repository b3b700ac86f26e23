/*
 * Runs a driver target through a fixed sequence: Configure, CreateDriver, one CreatePipeline per
 * catalog entry in ordinal order, then Commit. On any exception it calls Rollback once and then
 * rethrows the original exception.
 */
using System;

namespace SOLVEDEX.Net.Transport
{
    internal static class UtpDriverPlan
    {
        internal static void Execute(IUtpDriverPlanTarget target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            try
            {
                target.Configure();
                target.CreateDriver();
                for (int ordinal = 0; ordinal < UtpPipelineCatalog.Count; ordinal++)
                {
                    UtpPipelineDescriptor descriptor = UtpPipelineCatalog.GetByOrdinal(ordinal);
                    target.CreatePipeline(descriptor.Id, descriptor.StageKind);
                }

                target.Commit();
            }
            catch
            {
                // If Rollback itself throws, that exception propagates instead of the original
                // one.
                target.Rollback();
                throw;
            }
        }
    }

    internal interface IUtpDriverPlanTarget
    {
        void Configure();

        void CreateDriver();

        void CreatePipeline(
            UtpPipelineId id,
            UtpPipelineStageKind stageKind);

        void Commit();

        void Rollback();
    }
}
