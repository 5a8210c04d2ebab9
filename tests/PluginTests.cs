/*
 * Calls the plug-in object directly and checks, through Sound, what reaches the sound device. Each
 * test first points the device at a fresh file, so its counts cover only that test's calls.
 * TextToVoice is checked as soon as it returns, while VoiceMain tests wait with Sound.AwaitStill
 * because their speech goes on after the answer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class PluginTests
    {
        const string Success = "{\"result\":\"0\",\"result_msg\":\"成功\",\"rErrorFlag\":\"1\"}";
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// plug-in object.
        /// </summary>
        readonly SpeechSynthesisServer.SpeechSynthesisServer plugin = new SpeechSynthesisServer.SpeechSynthesisServer();

        [Fact]
        public void TextToVoiceSpeaksTheTextAsOftenAsAsked()
        {
            string device = Sound.NewDevice();
            Assert.Equal(Success, plugin.TextToVoice("{\"text\":\"你好，世界\",\"playTimes\":2}"));
            // Plays gives one entry per opening of the device; here a single opening whose first
            // sound was heard twice.
            Assert.Equal(new[] { 2 }, Sound.Plays(device));
        }

        [Fact]
        public void VoiceMainAnswersAtOnceAndSpeaksAfterwards()
        {
            string device = Sound.NewDevice();
            // holds the speech at its first step, the reading of the message, on any thread but this one, until the answer is in
            int caller = Thread.CurrentThread.ManagedThreadId;
            var answered = new ManualResetEvent(false);
            JsonConvert.DefaultSettings = () =>
            {
                if (Thread.CurrentThread.ManagedThreadId != caller)
                {
                    answered.WaitOne(30000);
                }
                return new JsonSerializerSettings();
            };
            try
            {
                Assert.Equal(Success, plugin.VoiceMain("{\"text\":\"你好\",\"playTimes\":2}"));
                // While the speech is held, nothing has been played, so the sum over every opening
                // is zero.
                Assert.Equal(0, Sound.Plays(device).Sum());
            }
            finally
            {
                // DefaultSettings is cleared before the event is set, so later tests read JSON
                // with default settings; both steps run even if an assertion fails.
                JsonConvert.DefaultSettings = null;
                answered.Set();
            }
            // Waits for one opening with two plays and for the file sizes to stop changing.
            Sound.AwaitStill(device, () => Sound.Plays(device).SequenceEqual(new[] { 2 }));
            Assert.Equal(new[] { 2 }, Sound.Plays(device));
        }

        [Fact]
        public void VoiceMainCallsCloseTogetherEachSpeakTheWholeText()
        {
            string device = Sound.NewDevice();
            for (int i = 0; i < 8; i++)
            {
                Assert.Equal(Success, plugin.VoiceMain("{\"text\":\"你好，世界\",\"playTimes\":1}"));
            }
            // one opening of the device a call, each as long as the others: no call's sign-out cut another's speech short
            Func<long[]> lengths = () => Sound.Openings(device).Select(name => new FileInfo(name).Length).ToArray();
            Sound.AwaitStill(device, () => lengths().Length == 8 && lengths().Distinct().Count() == 1);
            Assert.Equal(Enumerable.Repeat(1, 8), Sound.Plays(device));
            // Equal sizes show that each call played all of its speech; a call cut short would
            // leave a smaller file.
            Assert.Equal(Enumerable.Repeat(lengths()[0], 8), lengths());
        }

        [Fact]
        public void TextToVoicePlaysNothingForAnEmptyTextOrNoPlayTimes()
        {
            string device = Sound.NewDevice();
            Assert.Equal(Success, plugin.TextToVoice("{\"text\":\"\",\"playTimes\":2}"));
            // A message with no playTimes plays nothing, the same as an empty text.
            Assert.Equal(Success, plugin.TextToVoice("{\"text\":\"你好\"}"));
            Assert.Empty(Sound.Plays(device));
        }

        [Fact]
        public void TheWaveHeaderDescribes16000Hz16BitMonoOfTheDataLength()
        {
            byte[] header = plugin.StructToBytes(plugin.getWave_Header(1000));
            Assert.Equal(44, header.Length);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(header, 0, 4));
            // The RIFF size counts all bytes after this field: the remaining 36 header bytes plus
            // the data, 36 + 1000 = 1036.
            Assert.Equal(1036, BitConverter.ToInt32(header, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(header, 8, 8));
            Assert.Equal(16, BitConverter.ToInt32(header, 16));
            Assert.Equal(1, BitConverter.ToInt16(header, 20));
            Assert.Equal(1, BitConverter.ToInt16(header, 22));
            Assert.Equal(16000, BitConverter.ToInt32(header, 24));
            // The byte rate is 16000 samples a second times 2 bytes per mono 16-bit sample, giving
            // 32000; the 2 below is the bytes per frame.
            Assert.Equal(32000, BitConverter.ToInt32(header, 28));
            Assert.Equal(2, BitConverter.ToInt16(header, 32));
            Assert.Equal(16, BitConverter.ToInt16(header, 34));
            Assert.Equal("data", Encoding.ASCII.GetString(header, 36, 4));
            Assert.Equal(1000, BitConverter.ToInt32(header, 40));
        }
    }
}
