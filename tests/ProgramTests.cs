/*
 * Runs SpeechSynthesis.exe under mono with a repeat count of 2 and three texts, and checks that it
 * ends with exit code 0 within a minute.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SpeechSynthesisSpeaksEachTextAsOftenAsAskedAndEnds()
        {
            string device = Sound.NewDevice();
            var start = new ProcessStartInfo("mono", "SpeechSynthesis.exe 2 你好 \"\" 再见")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false
            };
            using (Process program = Process.Start(start))
            {
                bool ended = program.WaitForExit(60000);
                if (!ended)
                {
                    program.Kill();
                }
                Assert.True(ended);
                Assert.Equal(0, program.ExitCode);
            }
            // The empty text opens no device, so there are only two openings, each played twice.
            Assert.Equal(new[] { 2, 2 }, Sound.Plays(device));
        }
    }
}
