/*
 * Signals invalid math input, optionally pointing at the MathBox that caused it.
 */
using System;

namespace MathCalc;

public sealed class MathInputException : Exception
{
    public MathBox? Box { get; }

    public MathInputException(string message, MathBox? box = null)
        : base(message)
    {
        Box = box;
    }
}
