/*
 * Accepts a JSON request, answers at once with a fixed success JSON, and on a thread-pool thread
 * turns the request's text into speech with the native engine declared in TTS and plays it.
 * TextToVoice holds a process-wide lock for the whole engine cycle: clear any prior session, log
 * in, begin a session, put the text, pull audio chunks until the engine signals the end, then end
 * the session and log out in finally. The PCM chunks are collected behind a 44-byte gap that
 * getWave_Header and StructToBytes later fill with a WAV header, so SoundPlayer can play the
 * stream from memory.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
namespace SpeechSynthesisServer
{
    public class SpeechSynthesisServer
    {
        /// <summary>
        /// 服务主入口
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public string VoiceMain(string message)
        {
            // The reply is built before synthesis starts and does not depend on it, so VoiceMain
            // always answers with this success object.
            var r = new
            {
                result = "0",
                result_msg = "成功",
                rErrorFlag = "1"
            };
            // BeginInvoke runs TextToVoice asynchronously so the caller is not blocked by
            // synthesis and playback; the callback calls EndInvoke to complete the call, and the
            // JSON string TextToVoice returns is dropped.
            ToVoice voiceDelegate = new ToVoice(TextToVoice);
            voiceDelegate.BeginInvoke(message, new AsyncCallback((IAsyncResult x) =>
            {
                voiceDelegate.EndInvoke(x);
            }), null);
            return JsonConvert.SerializeObject(r);
        }

        /// <summary>
        /// 外部使用的委托
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public delegate string ToVoice(string message);

        /// <summary>
        /// 语音引擎全进程共用：同一时刻只容一次合成登录
        /// </summary>
        private static readonly object engineLock = new object();

        /// <summary>
        /// 文字转语音
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public string TextToVoice(string message)
        {
            // Default reply, returned on success, on empty text, on a failed login and on any
            // exception; only session-begin and text-put failures return a different object that
            // carries the engine error code in rErrorFlag.
            var r = new
            {
                result = "0",
                result_msg = "成功",
                rErrorFlag = "1"
            };
            int ret = 0;
            IntPtr sessionID = new IntPtr();
            // Entered before try so that finally releases the lock only after it was actually
            // taken; every return inside try still runs finally, which ends the session, logs out
            // and exits the lock.
            System.Threading.Monitor.Enter(engineLock);
            try
            {
                // Ends a session with an empty ID and logs out before logging in, so each request
                // starts from a logged-out engine whatever an earlier call left behind; these
                // return codes are overwritten and not checked.
                ret = TTS.QTTSSessionEnd("", "");
                ret = TTS.MSPLogout();
                string loginConfigs = "appid =YOUR_APPID , work_dir = . ";
                // message must be a JSON object with "text" and "playTimes"; a missing key makes
                // GetValue return null so ToString throws, and a non-integer playTimes makes
                // int.Parse throw, both ending in the catch and the default reply.
                JObject obj = (JObject)JsonConvert.DeserializeObject(message);
                var str_text = obj.GetValue("text").ToString();
                var playTimes = int.Parse(obj.GetValue("playTimes").ToString());
                // Empty text returns before login; finally still logs out and releases the lock.
                if (string.IsNullOrEmpty(str_text))
                {
                    return JsonConvert.SerializeObject(r);
                }
                uint audio_len = 0;
                SynthStatus synth_status = SynthStatus.MSP_TTS_FLAG_STILL_HAVE_DATA;
                ret = TTS.MSPLogin(string.Empty, string.Empty, loginConfigs);
                if (ret != 0)
                {
                    return JsonConvert.SerializeObject(r);
                }
                // The session parameters fix 16000 Hz output, which getWave_Header also
                // hard-codes, so changing sample_rate here needs the header values changed too.
                // The returned pointer holds the session ID as a zero-terminated byte string.
                sessionID = TTS.QTTSSessionBegin("engine_type = local, voice_name = xiaoyan, text_encoding = GB2312,tts_res_path = fo|C:\\ProgramData\\LORBEVEL\\LORBEVELService\\plugins\\SpeechSynthesisServer\\tts\\xiaoyan.jet;fo|C:\\ProgramData\\LORBEVEL\\LORBEVELService\\plugins\\SpeechSynthesisServer\\tts\\common.jet, sample_rate = 16000, speed = 50, volume = 50, pitch = 50, rdn = 2", ref ret);
                if (ret != 0)
                {
                    return JsonConvert.SerializeObject(new
                    {
                        result = "0",
                        result_msg = "result1",
                        rErrorFlag = ret
                    });
                }

                // The session ID is re-read from native memory with Ptr2Str on each call. The
                // length argument is the text's byte count under Encoding.Default, not its
                // character count.
                ret = TTS.QTTSTextPut(Ptr2Str(sessionID), str_text, (uint)Encoding.Default.GetByteCount(str_text), string.Empty);

                if (ret != 0)
                {
                    return JsonConvert.SerializeObject(new
                    {
                        result = "0",
                        result_msg = "result2",
                        rErrorFlag = ret
                    });
                }
                // Reserves 44 zero bytes, the size of WAVE_Header, so the real header can be
                // written over them once the data length is known.
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                ms.Write(new byte[44], 0, 44);
                while (true)
                {
                    // Each call returns a pointer to the next chunk and sets audio_len,
                    // synth_status and ret; a non-zero ret stops the loop and keeps whatever audio
                    // was gathered so far, which is still given a header and played.
                    IntPtr data = TTS.QTTSAudioGet(Ptr2Str(sessionID), ref audio_len, ref synth_status, ref ret);
                    if (ret != 0)
                        break;
                    // A call can yield no data (null pointer or zero length) while synthesis is
                    // still running, so the loop continues until the status becomes DATA_END.
                    if (data != IntPtr.Zero && audio_len > 0)
                    {
                        byte[] audio_data = new byte[audio_len];
                        Marshal.Copy(data, audio_data, 0, (int)audio_len);
                        ms.Write(audio_data, 0, audio_data.Length);
                    }
                    if (synth_status == SynthStatus.MSP_TTS_FLAG_DATA_END)
                        break;
                }
                // The data length is everything after the placeholder; for example a stream of
                // 32044 bytes gives data_len 32000, one second of 16-bit mono audio at 16000 Hz.
                WAVE_Header waveheader = getWave_Header((int)ms.Length - 44);
                byte[] h = StructToBytes(waveheader);
                // Rewinds to overwrite the placeholder with the header, then rewinds to the start
                // again before handing the stream to SoundPlayer.
                ms.Position = 0;
                ms.Write(h, 0, h.Length);
                ms.Position = 0;
                SoundPlayer sound = new SoundPlayer(ms);
                sound.Stop();
                // PlaySync blocks until each playback ends, so the text is heard playTimes times
                // in a row while the lock is still held; zero or a negative count plays nothing.
                for (int i = 0; i < playTimes; i++)
                {
                    sound.PlaySync();
                }
            }
            catch (Exception)
            {
                return JsonConvert.SerializeObject(r);
            }
            finally
            {
                // sessionID stays IntPtr.Zero when failure came before QTTSSessionBegin returned,
                // so the session is ended only when a pointer was obtained.
                if (sessionID != IntPtr.Zero)
                {
                    ret = TTS.QTTSSessionEnd(Ptr2Str(sessionID), "");
                }
                ret = TTS.MSPLogout();
                System.Threading.Monitor.Exit(engineLock);
            }

            return JsonConvert.SerializeObject(r);
        }

        /// <summary>
        /// 结构体转字节数组
        /// </summary>
        /// <param name="structure"></param>
        /// <returns></returns>
        public byte[] StructToBytes(object structure)
        {
            // Marshals the struct into unmanaged memory and copies it back as bytes; for
            // WAVE_Header the fields sum to 44 bytes with no padding between them, matching the
            // placeholder.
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
                // The unmanaged buffer is freed whether or not the marshaling and copy succeed.
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// Field order and types define the WAV header layout byte for byte; reordering a field or
        /// changing its type changes what StructToBytes writes.
        /// </summary>
        public struct WAVE_Header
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
        /// <summary>
        /// 获得wav文件的头部
        /// </summary>
        /// <param name="data_len">wav文件长度</param>
        /// <returns></returns>
        public WAVE_Header getWave_Header(int data_len)
        {
            // Builds a PCM header for 16-bit mono 16000 Hz: AvgBytesPerSec is 16000 × 1 × 2 =
            // 32000 and BlockAlign is 1 × 2 = 2. File_Size is data_len + 36, the 44 header bytes
            // minus the 8 of the first ID and size fields; the ID fields hold the chunk tags as
            // little-endian integers.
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
        /// 字符指针转字符串
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public static string Ptr2Str(IntPtr p)
        {
            // Reads bytes one at a time up to the terminating zero, which is not included, and
            // decodes them with Encoding.Default; p must point to a zero-terminated buffer.
            List<byte> lb = new List<byte>();
            while (Marshal.ReadByte(p) != 0)
            {
                lb.Add(Marshal.ReadByte(p));
                p = IntPtr.Add(p, 1);
            }
            return Encoding.Default.GetString(lb.ToArray());
        }

        public void textBox1_TextChanged(object sender, EventArgs e)
        {

        }
    }
}
