/*
 * Lists eight start-up argument names, from URL to COLD_START.
 */
namespace EvtaRo.Models
{
    public enum StartArgs
    {
        URL,
        APP,
        PATH,
        WIDTH,
        HEIGHT,
        CLOSE,
        WAIT,
        COLD_START
    }
}
