// Stand-in for Windows audio (Core Audio) where there is none: each WAV file that
// CAPTURE_DEVICES names is an active capture device, playing in a loop, whose meter
// reads only while it is recorded.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    /// <summary>
    /// Only Capture exists in this stub; NAudio's DataFlow also has Render and All.
    /// </summary>
    public enum DataFlow { Capture }

    /// <summary>
    /// NAudio's DeviceState also has Disabled, NotPresent, Unplugged and All; this stub has only
    /// Active.
    /// </summary>
    public enum DeviceState { Active }

    public class MMDeviceEnumerator
    {
        /// <summary>
        /// Both arguments are ignored here, and every listed file comes back as an active capture
        /// device, whereas NAudio filters endpoints by data flow and state.
        /// </summary>
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        {
            string files = Environment.GetEnvironmentVariable("CAPTURE_DEVICES") ?? "";
            return new MMDeviceCollection(files.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(file => new MMDevice(file)).ToList());
        }
    }

    public class MMDeviceCollection : ReadOnlyCollection<MMDevice>
    {
        public MMDeviceCollection(IList<MMDevice> devices) : base(devices)
        {
        }
    }

    public class MMDevice
    {
        private string friendlyName;
        private AudioMeterInformation audioMeterInformation;
        private AudioEndpointVolume audioEndpointVolume;

        public MMDevice(string file)
        {
            using (WaveFileReader reader = new WaveFileReader(file))
            {
                int channels = reader.WaveFormat.Channels;
                float[] samples = new float[reader.SampleCount * channels];
                reader.ToSampleProvider().Read(samples, 0, samples.Length);

                this.friendlyName = Path.GetFileNameWithoutExtension(file);
                this.audioMeterInformation = new AudioMeterInformation(samples, channels, reader.WaveFormat.SampleRate);
                this.audioEndpointVolume = new AudioEndpointVolume(channels);
            }
        }

        public string FriendlyName
        {
            get { return this.friendlyName; }
        }

        public AudioMeterInformation AudioMeterInformation
        {
            get { return this.audioMeterInformation; }
        }

        public AudioEndpointVolume AudioEndpointVolume
        {
            get { return this.audioEndpointVolume; }
        }
    }

    public class AudioMeterInformation
    {
        private float[] samples;
        private int channels;
        private int sampleRate;
        private DateTime started = DateTime.UtcNow;
        internal bool recording;

        public AudioMeterInformation(float[] samples, int channels, int sampleRate)
        {
            this.samples = samples;
            this.channels = channels;
            this.sampleRate = sampleRate;
        }

        /// <summary>
        /// Pico de cada canal (0 a 1) en los ultimos 100 ms del fichero; 0 si no se graba.
        /// </summary>
        public float[] PeakValues
        {
            get
            {
                if (!this.recording) return new float[this.channels];
                long frames = this.samples.Length / this.channels;
                long now = (long)((DateTime.UtcNow - this.started).TotalSeconds * this.sampleRate);
                float[] peaks = new float[this.channels];
                for (long f = now - this.sampleRate / 10; f < now; f++)
                {
                    long frame = (f % frames + frames) % frames;
                    for (int i = 0; i < this.channels; i++)
                    {
                        peaks[i] = Math.Max(peaks[i], Math.Abs(this.samples[frame * this.channels + i]));
                    }
                }
                return peaks;
            }
        }
    }

    public class AudioEndpointVolume
    {
        private AudioEndpointVolumeChannels channels;

        public AudioEndpointVolume(int channels)
        {
            this.channels = new AudioEndpointVolumeChannels(channels);
        }

        public AudioEndpointVolumeChannels Channels
        {
            get { return this.channels; }
        }
    }

    public class AudioEndpointVolumeChannels
    {
        private int count;

        public AudioEndpointVolumeChannels(int count)
        {
            this.count = count;
        }

        public int Count
        {
            // Fixed at the WAV file's channel count in this stub; NAudio reads it from the
            // endpoint.
            get { return this.count; }
        }
    }
}
