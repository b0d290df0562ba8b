/// <summary>
/// The states and results of a firmware update.
/// </summary>
internal enum UpdateStatus : int
{
    /// <summary>
    /// Numbers are set explicitly, so adding or reordering members leaves every existing member's
    /// value unchanged.
    /// </summary>
    Starting = 0,
    NeedPassword = 1,
    AuthenticationFailed = 2,
    SendingData = 3,
    RebootWait = 4,
    Complete = 5,
    ChecksumFailed = 6,
    PacketSyncError = 7,
    PasswordRequested = 8,
    InsufficientMemoryInMainProcessor = 9,
    ProcessorShutdownFailed = 10,
    UnableToSendUdpPacket = 11,
    NbProgrammingTimeout = 12,
    UnknownUpdateError = 13,
    InvalidState = 14,
}
