/*
 * Checks that the welcome dialog appears on a first start with an empty data folder. Once it has
 * been closed and the session quit, a second session on the same folder must open without it.
 */
using System;
using System.IO;
using Xunit;

// EngineLoop is static: tests that build a scene must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Player.Tests
{
    public class StartTests
    {
        [Fact]
        public void WelcomeDialogShowsOnFirstStartOnly()
        {
            // A unique folder keeps runs apart, and the finally block deletes it even when an
            // assertion fails.
            string data = Path.Combine(Path.GetTempPath(), "player-start-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var first = new StartSession(data))
                {
                    string shown = first.Command("show");
                    Assert.Contains("DialogTitle: ", shown);
                    Assert.Contains("Vocalise " + ApplicationData.CurrentVersion, shown);
                    first.Command("click DialogCloseButton");
                    Assert.DoesNotContain("DialogTitle:", first.Command("show"));
                    first.Command("quit");
                }
                using (var second = new StartSession(data))
                    Assert.DoesNotContain("DialogTitle:", second.Command("show"));
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }
    }
}
