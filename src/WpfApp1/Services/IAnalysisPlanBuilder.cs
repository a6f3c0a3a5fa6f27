/*
 * Contract for turning an analysis plan context into a plan result.
 */
namespace WpfApp1.Services;

public interface IAnalysisPlanBuilder
{
    AnalysisPlanResult Build(AnalysisPlanContext context);
}
