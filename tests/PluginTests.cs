using Xunit;

namespace Tests
{
    public class PluginTests
    {
        const string Success = "{\"result\":\"0\",\"result_msg\":\"成功\",\"rErrorFlag\":\"1\"}";
        readonly SpeechSynthesisServer.SpeechSynthesisServer plugin = new SpeechSynthesisServer.SpeechSynthesisServer();

        [Fact]
        public void TextToVoiceSpeaksTheTextAsOftenAsAsked()
        {
            string device = Sound.NewDevice();
            Assert.Equal(Success, plugin.TextToVoice("{\"text\":\"你好，世界\",\"playTimes\":2}"));
            byte[] played = Sound.Played(device);
            Assert.Equal(2, Sound.Starts(played, Sound.First(played)).Count);
        }
    }
}
