namespace Common.State
{
    /// <summary>
    /// Steps of a sync.
    /// </summary>
    public enum SyncStep
    {
        PREPARE = 0,
        MOUNT = 1,
        SYNC = 2,
        BOOT = 3,
        MODIFYING = 4,
        UMOUNTING = 5,
        OK = 6,
    }

    /// <summary>
    /// State of a sync step.
    /// </summary>
    public enum SyncStepState
    {
        UNDISPOSED = 0,
        RUNNING = 1,
        ERR = 2,
        COMPLETED = 3,
        FAILED = 4,
    }

    /// <summary>
    /// Status of a migration task.
    /// </summary>
    public enum TaskStatus
    {
        /// <summary>
        /// TaskStatus is saved to state.json as its number, so existing values must not be
        /// renumbered.
        /// </summary>
        UNDISPOSED = 0,
        RUNNING = 1,
        Stopped = 2,
        SUCCESS = 3,
        RETRY = 4,
        ERROR = 5,
        PAUSE = 6,
        WAIT = 7,
    }
}
