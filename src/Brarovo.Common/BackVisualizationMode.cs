/*
 * Enumerates two back visualization modes; values start at 1, so the default 0 matches neither.
 */
namespace Brarovo.Common
{
    public enum BackVisualizationMode
    {
        BRARATRO_RMS = 1,
        BRARATRO_CHAIN = 2,
    }
}
