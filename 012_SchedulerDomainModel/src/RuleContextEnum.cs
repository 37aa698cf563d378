/*
 * Rule context with explicit values zero to two; zero names both contexts together.
 */
namespace Scheduler.Domain.Model
{
    public enum RuleContextEnum
    {
        BothGarvovexSenseAndQMC = 0,
        GarvovexSenseOnly = 1,
        QMCOnly = 2
    }
}
