using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // What reaches the sound device, as the stand-in in stubs/alsa writes it: into the file SOUND_OUT names,
    // then FILE.0001, FILE.0002, ... for each further opening of the device.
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

        // For each opening of the device, in order: how often the first sound it received past the silence was played.
        public static List<int> Plays(string file)
        {
            var plays = new List<int>();
            for (string name = file; File.Exists(name); name = $"{file}.{plays.Count:0000}")
            {
                byte[] played = File.ReadAllBytes(name);
                int first = Array.FindIndex(played, b => b != 0), count = 0;
                bool probed = first >= 0 && first + ProbeBytes <= played.Length;
                for (int at = 0; probed && at + ProbeBytes <= played.Length; at++)
                {
                    int i = 0;
                    while (i < ProbeBytes && played[at + i] == played[first + i])
                    {
                        i++;
                    }
                    count += i == ProbeBytes ? 1 : 0;
                }
                plays.Add(count);
            }
            return plays;
        }
    }
}
