/*
 * Declares ExpressionParser, which holds no state and has only a parameterless constructor.
 */
namespace MathCalc
{
    internal class ExpressionParser
    {
        public ExpressionParser() { }
    }
}
