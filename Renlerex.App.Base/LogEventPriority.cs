/*
 * Orders log event priorities from Low at -1 up to Error at 3.
 */
namespace Renlerex.App.Base
{
    /// <summary>
    /// Priority for a log event. 
    /// </summary>
    public enum LogEventPriority: int
    {
        Low = -1,
        Standard = 0,
        High = 1,
        Alert = 2,
        Error=3,
    }

}
