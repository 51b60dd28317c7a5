/*
 * Declares a three-value Level and a two-value XmidFillMode, Random or Zeros.
 */
namespace SelleTra;

public enum Level
{
    Debug = 0,
    DebugToLog = 1,
    Exception = 2,
}

public enum XmidFillMode
{
    Random = 0,
    Zeros = 1,
}
