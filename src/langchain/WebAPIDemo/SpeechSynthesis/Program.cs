/*
 * Command-line tool that synthesizes each text argument into an in-memory WAV stream and plays it
 * a given number of times. Main passes the play count from args[0] and the remaining arguments as
 * texts to Call, then waits on an event the completion callback sets. Call runs on a thread-pool
 * thread, first synthesizing every text through GetAudio, each with its own login, session and
 * logout, then playing the results in argument order. GetAudio follows the same engine sequence
 * and WAV header handling as the server's TextToVoice, with relative resource paths and without a
 * lock.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Media;
using System.Runtime.InteropServices;
namespace SpeechSynthesisServer
{
    internal class VoiceCall
    {
        /// <summary>
        /// 程序入口：SpeechSynthesis.exe 播放次数 文本...
        /// </summary>
        static void Main(string[] args)
        {
            // Main would otherwise return right after BeginInvoke and end the process; the event
            // is set by the callback once the work is done. A missing or non-integer args[0]
            // throws before any work starts.
            var done = new System.Threading.ManualResetEvent(false);
            Call(args.Skip(1).ToArray(), int.Parse(args[0]), () => done.Set());
            done.WaitOne();
        }

        public static IAsyncResult Call(string[] text, int playtimes, Action callback)
        {
            Action callAction = new Action(() =>
            {
                // All texts are synthesized before any is played, so playback starts only after
                // the last synthesis; texts that yield null are skipped.
                List<MemoryStream> waves = new List<MemoryStream>();
                for (int i = 0; i < text.Length; i++)
                {
                    var item = GetAudio(text[i]);
                    if (item != null)
                    {
                        waves.Add(item);
                    }
                }
                foreach (var item in waves)
                {
                    SoundPlayer sound = new SoundPlayer(item);
                    sound.Stop();
                    // Each stream is played playtimes times back to back before the next one
                    // starts.
                    for (int i = 0; i < playtimes; i++)
                    {
                        sound.PlaySync();
                    }
                }

            });
            // The completion callback calls EndInvoke to finish the asynchronous call and only
            // then invokes callback, which may be null.
            return callAction.BeginInvoke(new AsyncCallback((IAsyncResult result) =>
            {
                callAction.EndInvoke(result);
                if (callback != null)
                {
                    callback.Invoke();
                }
            }), null);

        }
        /// <summary>
        /// Same 44-byte layout as the server's WAVE_Header; its field order defines the header
        /// written over the stream's placeholder.
        /// </summary>
        private struct WAVE_Header
        {
            public int RIFF_ID;
            public int File_Size;
            public int RIFF_Type;
            public int FMT_ID;
            public int FMT_Size;
            public short FMT_Tag;
            public ushort FMT_Channel;
            public int FMT_SamplesPerSec;
            public int AvgBytesPerSec;
            public ushort BlockAlign;
            public ushort BitsPerSample;
            public int DATA_ID;
            public int DATA_Size;
        }

        private static MemoryStream GetAudio(string text)
        {
            int ret = 0;
            IntPtr sessionID = new IntPtr();
            try
            {
                string loginConfigs = "appid = YOUR_APPID, work_dir = .";
                // Whitespace-only text returns null before login; a null text makes Trim throw,
                // which the catch also turns into null.
                if (string.IsNullOrEmpty(text.Trim()))
                {
                    return null;
                }
                uint audio_len = 0;
                SynthStatus synth_status = SynthStatus.MSP_TTS_FLAG_STILL_HAVE_DATA;
                ret = TTS.MSPLogin(string.Empty, string.Empty, loginConfigs);
                if (ret != 0)
                {
                    return null;
                }
                // Resource paths are relative here, and sample_rate 16000 must agree with the
                // values in getWave_Header.
                sessionID = TTS.QTTSSessionBegin("engine_type = local, voice_name = xiaoyan, text_encoding = GB2312, tts_res_path = fo|res\\tts\\xiaoyan.jet;fo|res\\tts\\common.jet, sample_rate = 16000, speed = 50, volume = 50, pitch = 50, rdn = 2", ref ret);
                if (ret != 0)
                {
                    return null;
                }

                ret = TTS.QTTSTextPut(Ptr2Str(sessionID), text, (uint)Encoding.Default.GetByteCount(text), string.Empty);

                if (ret != 0)
                {
                    ret = TTS.QTTSSessionEnd(Ptr2Str(sessionID), "");
                    return null;
                }
                MemoryStream ms = new MemoryStream();
                ms.Write(new byte[44], 0, 44);
                while (true)
                {
                    // A non-zero ret ends the loop keeping any partial audio; empty chunks are
                    // skipped until the status is DATA_END.
                    IntPtr data = TTS.QTTSAudioGet(Ptr2Str(sessionID), ref audio_len, ref synth_status, ref ret);
                    if (ret != 0)
                        break;
                    if (data != IntPtr.Zero && audio_len > 0)
                    {
                        byte[] audio_data = new byte[audio_len];
                        Marshal.Copy(data, audio_data, 0, (int)audio_len);
                        ms.Write(audio_data, 0, audio_data.Length);
                    }
                    if (synth_status == SynthStatus.MSP_TTS_FLAG_DATA_END)
                        break;
                }
                WAVE_Header waveheader = getWave_Header((int)ms.Length - 44);
                byte[] h = StructToBytes(waveheader);
                ms.Position = 0;
                ms.Write(h, 0, h.Length);
                // The stream is returned at position 0 with the header in place, ready for
                // SoundPlayer in Call.
                ms.Position = 0;

                return ms;

            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Runs on every exit, including the early null returns, so logout happens even
                // when login failed.
                if (sessionID != IntPtr.Zero)
                {
                    ret = TTS.QTTSSessionEnd(Ptr2Str(sessionID), "");
                }
                ret = TTS.MSPLogout();
            }
        }
        /// <summary>
        /// 结构体转字节数组
        /// </summary>
        /// <param name="structure"></param>
        /// <returns></returns>
        private static byte[] StructToBytes(object structure)
        {
            // Copies the struct's marshaled bytes, 44 for WAVE_Header, and frees the unmanaged
            // buffer in finally.
            int size = Marshal.SizeOf(structure);

            IntPtr buffer = Marshal.AllocHGlobal(size);

            try
            {
                Marshal.StructureToPtr(structure, buffer, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

        }
        private static WAVE_Header getWave_Header(int data_len)
        {
            // Header values: File_Size is data_len + 36, AvgBytesPerSec is 16000 Hz × 2 bytes =
            // 32000, and BlockAlign is 2 for one 16-bit channel.
            return new WAVE_Header()
            {
                RIFF_ID = 0x46464952,
                File_Size = data_len + 36,
                RIFF_Type = 0x45564157,
                FMT_ID = 0x20746d66,
                FMT_Size = 16,
                FMT_Tag = 1,
                FMT_Channel = 1,
                FMT_SamplesPerSec = 16000,
                AvgBytesPerSec = 32000,
                BlockAlign = 2,
                BitsPerSample = 16,
                DATA_ID = 0x61746164,
                DATA_Size = data_len
            };
        }

        /// <summary>
        /// 字符指针 转换成 字符串
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private static string Ptr2Str(IntPtr p)
        {
            // Collects bytes up to the zero terminator and decodes them with Encoding.Default.
            List<byte> lb = new List<byte>();
            while (Marshal.ReadByte(p) != 0)
            {
                lb.Add(Marshal.ReadByte(p));
                p = IntPtr.Add(p, 1);
            }
            return Encoding.Default.GetString(lb.ToArray());
        }
    }
}
