// Does the part of LORBEVELService, the Windows service that loads the plug-in and can't be had here:
// it creates the plug-in class and hands each line of its standard input to VoiceMain, printing each answer.
using System;

namespace PluginHost
{
    internal class Program
    {
        static void Main()
        {
            var plugin = new SpeechSynthesisServer.SpeechSynthesisServer();
            string message;
            while ((message = Console.ReadLine()) != null)
            {
                // Each line gets its answer at once, while the speech for it may still be playing
                // in the background.
                Console.WriteLine(plugin.VoiceMain(message));
            }
        }
    }
}
