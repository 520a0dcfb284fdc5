using System;

namespace BrideNor.Host
{
    /// <summary>
    /// Settings could not be saved (turned into JSON, or stored in the config); the message names the stage.
    /// </summary>
    public class FailedSaveSettingsException : Exception
    {
        public FailedSaveSettingsException(string message) : base(message) { }
    }
}
