using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // What reaches the sound device, as the stand-in in stubs/alsa writes it into the file SOUND_OUT names.
    static class Sound
    {
        const int ProbeBytes = 2000;

        // Points the device at a new file for what this process and its children play next.
        public static string NewDevice()
        {
            string file = Path.GetTempFileName();
            File.Delete(file);
            Environment.SetEnvironmentVariable("SOUND_OUT", file);
            return file;
        }

        public static byte[] Played(string file) => File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];

        // The first bytes of the first sound played past the silence; null when nothing but silence was played.
        public static byte[] First(byte[] played)
        {
            int at = Array.FindIndex(played, b => b != 0);
            return at < 0 || at + ProbeBytes > played.Length ? null : played.Skip(at).Take(ProbeBytes).ToArray();
        }

        // Where that sound starts in what was played: one offset a play.
        public static List<int> Starts(byte[] played, byte[] sound)
        {
            var starts = new List<int>();
            for (int i = 0; sound != null && i + sound.Length <= played.Length; i++)
            {
                if (played[i] == sound[0] && played.Skip(i).Take(sound.Length).SequenceEqual(sound))
                {
                    starts.Add(i);
                }
            }
            return starts;
        }
    }
}
