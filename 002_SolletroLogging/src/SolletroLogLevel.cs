namespace Solletro.Logging
{
    public enum SolletroLogLevel
    {
        //Only errors
        Error = 0,

        //Errors + normal
        Normal = 1,

        //Normal + info
        Info = 2,

        //Everything
        Debug = 3
    }
}
