// Stand-in for Windows audio (winmm) where there is none: a clock that raises
// DataAvailable every 100 ms while recording; the levels are read from the device's meter.
using System;

namespace NAudio.Wave
{
    public class WaveIn : IDisposable
    {
        private System.Timers.Timer timer = new System.Timers.Timer(100);

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public WaveIn()
        {
            this.timer.Elapsed += (sender, e) => this.DataAvailable?.Invoke(this, new WaveInEventArgs(new byte[0], 0));
        }

        public void StartRecording()
        {
            this.timer.Start();
        }

        public void StopRecording()
        {
            this.timer.Stop();
        }

        public void Dispose()
        {
            this.timer.Dispose();
        }
    }
}
