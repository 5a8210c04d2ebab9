using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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
            // Only the name is kept; the file is deleted so that its appearance marks the first
            // opening.
            File.Delete(file);
            Environment.SetEnvironmentVariable("SOUND_OUT", file);
            return file;
        }

        // The files of the device's openings, in order.
        public static List<string> Openings(string file)
        {
            var names = new List<string>();
            // Stops at the first missing name; suffixes start at 0001 because names.Count is
            // already 1 after the base file.
            for (string name = file; File.Exists(name); name = $"{file}.{names.Count:0000}")
            {
                names.Add(name);
            }
            return names;
        }

        // Waits, with a bound, until done holds and the device stays still, so that no test after this one overlaps what is played.
        public static void AwaitStill(string file, Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            long taken = -1;
            // Ends once done holds and the total size is unchanged across a 200 ms sleep, or after
            // 30 s; taken starts at -1, so at least one sample is taken.
            while (clock.Elapsed < TimeSpan.FromSeconds(30) && !(done() && taken == Openings(file).Sum(name => new FileInfo(name).Length)))
            {
                taken = Openings(file).Sum(name => new FileInfo(name).Length);
                Thread.Sleep(200);
            }
        }

        // For each opening of the device, in order: how often the first sound it received past the silence was played.
        public static List<int> Plays(string file)
        {
            var plays = new List<int>();
            foreach (string name in Openings(file))
            {
                byte[] played = File.ReadAllBytes(name);
                // The probe is the 2000 bytes after the leading silence, and each offset where
                // they recur counts as one play; an opening too short for a probe counts 0.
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
