/*
 * Declares the internal SymbolicExpressionParser class, which has no members.
 */
namespace MathCalc
{
    internal class SymbolicExpressionParser
    {
    }
}
