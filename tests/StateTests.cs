/*
 * Checks that setting StateManager's properties saves them to state.json beside the executable,
 * and that Reset saves cleared values.
 */
using Common.State;
using Xunit;

namespace Tests
{
    public class StateTests
    {
        [Fact]
        public void ResumeStateIsReadBackFromStateJsonAndResetClearsIt()
        {
            StateManager state = StateManager.GetInstance();
            // The manager is a shared instance, so Reset drops values from any earlier run first.
            state.Reset();
            state.TaskId = "task-1";
            state.TaskCurrentStatus = TaskStatus.PAUSE;
            state.SourceVolume = @"\\?\Volume{1}\";
            state.PartitionOffset = 3145728;
            state.DestVolume = new System.Collections.Generic.Dictionary<string, string> { { @"\\?\Volume{1}\", @"\\?\Volume{2}\" } };

            string path = System.IO.Path.Combine(Common.PathManager.GetCurrentPath(), "state.json");
            // The file is read right after the setters, so each setter must already have saved.
            StateInfo saved = StateInfo.ToObject(Common.FileManager.Read(path));
            Assert.Equal("task-1", saved.TaskId);
            Assert.Equal(TaskStatus.PAUSE, saved.TaskCurrentStatus);
            Assert.Equal(3145728, saved.PartitionOffset);
            Assert.Equal(@"\\?\Volume{2}\", saved.DestVolume[@"\\?\Volume{1}\"]);

            state.Reset();
            saved = StateInfo.ToObject(Common.FileManager.Read(path));
            Assert.Equal(string.Empty, saved.SourceVolume);
            // After Reset the status is UNDISPOSED and both volume fields are empty.
            Assert.Equal(TaskStatus.UNDISPOSED, saved.TaskCurrentStatus);
            Assert.Empty(saved.DestVolume);
        }
    }
}
