namespace Common.State
{
    /// <summary>
    /// Steps of a sync.
    /// </summary>
    public enum SyncStep
    {
        PREPARING = 0,
        MOUNTING = 1,
        SYNCING = 2,
        BOOTING = 3,
        MODIFYING = 4,
        UMOUNTING = 5,
        FINISH = 6,
    }

    /// <summary>
    /// State of a sync step.
    /// </summary>
    public enum SyncStepState
    {
        UNDISPOSED = 0,
        RUNNING = 1,
        HALT = 2,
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
        STOPPED = 2,
        COMPLETED = 3,
        FAILED = 4,
        ERROR = 5,
    }
}
