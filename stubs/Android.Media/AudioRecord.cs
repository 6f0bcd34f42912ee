// Stand-in for Android.Media (Mono.Android), which exists only on Android: a microphone that records
// nothing. Reading while recording gives silence; reading a stopped recorder gives no data.
using System;

namespace Android.Media
{
    public enum AudioSource { Mic = 1 }

    public enum ChannelIn { Mono = 16 }

    public enum Encoding { Pcm16bit = 2 }

    public class AudioRecord
    {
        bool recording;

        public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
        {
        }

        public void StartRecording()
        {
            recording = true;
        }

        public void Stop()
        {
            recording = false;
        }

        public void Release()
        {
            recording = false;
        }

        public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (!recording) return 0;
            Array.Clear(audioData, offsetInBytes, sizeInBytes);
            return sizeInBytes;
        }
    }
}
