// Stand-in for Windows audio (WASAPI) where there is none: recording opens the device,
// which starts its meter, and a clock raises DataAvailable every 100 ms.
using System;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IDisposable
    {
        private MMDevice device;
        private System.Timers.Timer timer = new System.Timers.Timer(100);

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public WasapiCapture(MMDevice device)
        {
            this.device = device;
            // Buffers here are empty; NAudio's carry the captured audio.
            this.timer.Elapsed += (sender, e) => this.DataAvailable?.Invoke(this, new WaveInEventArgs(new byte[0], 0));
        }

        public void StartRecording()
        {
            this.device.AudioMeterInformation.recording = true;
            this.timer.Start();
        }

        public void StopRecording()
        {
            this.device.AudioMeterInformation.recording = false;
            this.timer.Stop();
        }

        public void Dispose()
        {
            this.timer.Dispose();
        }
    }
}
