namespace MelmeTec.Types
{
    internal interface ILogSource
    {
        /// <summary>
        /// Set only: the source stores a logger but never hands it back.
        /// </summary>
        ILogger Log { set; }
    }
}
