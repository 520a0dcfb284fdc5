using System;

namespace BrideNor.Host
{
    /// <summary>
    /// Settings could not be loaded (or downloaded, decoded, merged); the message names the stage.
    /// </summary>
    public class FailedLoadSettingsException : Exception
    {
        public FailedLoadSettingsException(string message) : base(message) { }
    }
}
