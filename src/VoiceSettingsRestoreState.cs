namespace PeakPathfinder
{
    /// <summary>
    /// The voice AppSettings object that TryPrepareVoiceWssArgumentsInPlace changed, with the
    /// Protocol and Port it held before, for RestoreVoiceSettings to write back.
    /// </summary>
    internal sealed class VoiceSettingsRestoreState
    {
        public object Settings;
        public object Protocol;
        public bool HasProtocol;
        public object Port;
        public bool HasPort;
    }
}
