/*
 * Declares the msc.dll functions the synthesis code calls in a fixed order: MSPLogin,
 * QTTSSessionBegin, QTTSTextPut, QTTSAudioGet in a loop, QTTSSessionEnd and MSPLogout. Callers
 * treat a return value or errorCode of 0 as success and pass the session ID as a string read from
 * the pointer QTTSSessionBegin returns.
 */
using System;
using System.Runtime.InteropServices;

namespace SpeechSynthesisServer
{
    public class TTS
    {
        [DllImport("msc.dll")]
        public static extern int MSPLogin(string user, string password, string configs);

        [DllImport("msc.dll")]
        public static extern int MSPLogout();

        [DllImport("msc.dll")]
        public static extern IntPtr QTTSSessionBegin(string _params, ref int errorCode);

        [DllImport("msc.dll")]
        public static extern int QTTSTextPut(string sessionID, string textString, uint textLen, string _params);

        /// <summary>
        /// synthStatus is written by the native call and compared with SynthStatus values, so the
        /// enum's numbers must match the ones the library writes.
        /// </summary>
        [DllImport("msc.dll")]
        public static extern IntPtr QTTSAudioGet(string sessionID, ref uint audioLen, ref SynthStatus synthStatus, ref int errorCode);

        [DllImport("msc.dll")]
        public static extern IntPtr QTTSAudioInfo(string sessionID);

        [DllImport("msc.dll")]
        public static extern int QTTSSessionEnd(string sessionID, string hints);

    }
    public enum SynthStatus
    {
        MSP_TTS_FLAG_STILL_HAVE_DATA = 1,
        MSP_TTS_FLAG_DATA_END = 2,
        MSP_TTS_FLAG_CMD_CANCELED = 0
    }
    public enum enuSpeed
    {
        //最慢语速

        x_slow = 0,
        //慢

        slow = 1,
        //中

        medium = 2,
        //快
        fast = 3,
        //最快

        x_fast = 4
    }
    public enum enuVol
    {
        //最小音量

        x_soft = 0,
        //软

        soft = 1,
        //中

        medium = 2,
        //大

        loud = 3,
        //最大

        x_loud = 4
    }
}
