/*
 * Enumerations for commands, modes and save formats; Mode fixes explicit values 0 through 4.
 */
namespace fps1000
{
    public enum CMD
    {
        STOP, PLAY, RECORD, MOVETO
    }

    public enum Mode
    {
        LiveView = 0,
        Play = 1,
        Pause = 2,
        Record = 3,
        Save = 4,
    }

    public enum SaveFormat
    { 
        DNG,
        PNG,
        JPG,
        TIFF
    }
}
