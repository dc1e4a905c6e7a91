/*
 * Declares a plain enum of produce steps; Start is its zero default.
 */
namespace ZalraRia.Shepherd.Yield
{
    public enum ProduceStep
    {
        Start,
        Wait,
        Roll,
    }
}
