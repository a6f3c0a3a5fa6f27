/*
 * Chooses whether loop measurements exclude or include the border.
 */
namespace vellefen
{
    public enum LoopMeasurementMode
    {
        BorderExcluded = 0,
        BorderInclusive = 1,
    }
}
