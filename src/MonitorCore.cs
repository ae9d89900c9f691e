/*
 * Monitors a capture endpoint's per-channel input levels and reports which channels are above a
 * sensitivity threshold. start attaches a WASAPI capture and sets every channel's threshold to 20.
 * Each captured buffer then triggers a read of the peak meters, not of the audio bytes, and raises
 * the level event and the on-air event. calibrateSensibility needs a device set by start. It
 * samples peaks every 200 ms, then raises each threshold to the largest level seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SoundLibrary
{
    public delegate void VolumenHandler(InfoChannel[] infoChannel);
    public delegate void OnAirHandler(OnAirChannel[] onAirChannel);
    public delegate void OnProgressCalibrateHandler(int progress);

    public class MonitorCore
    {
        public event VolumenHandler volumenEvent;
        public event OnAirHandler onAirEvent;
        public event OnProgressCalibrateHandler onProgressCalibrate;

        private WasapiCapture waveIn;
        private MMDevice device;
        private MMDeviceCollection devices;

        private System.Timers.Timer tCalibrate;
        private int iElapsedTimerCalibrate = 0; //contador para la duracion del calibrado
        /// <summary>
        /// Per-channel threshold keyed by channel index, created by start and overwritten by
        /// calibration; a channel counts as on air only when its level is strictly greater.
        /// </summary>
        private Dictionary<int, int> sensibilityCalibrate;
        /// <summary>
        /// Per-channel levels sampled by the calibration timer; rebuilt empty at the start of every
        /// calibration.
        /// </summary>
        private Dictionary<int, List<int>> bufferVolCalibrate;

        public MonitorCore()
        {
        }

        /// <summary>
        /// Runs for each buffer the capture delivers; the buffer contents are not read, only the
        /// device's current peak meters, so events arrive at the capture buffer rate.
        /// </summary>
        private void waveIn_DataAvailable(object sender, WaveInEventArgs e)
        {

            if (device != null)
            {
                int iNumChannels = getNumChannels(this.device);

                InfoChannel[] info = new InfoChannel[iNumChannels];
                OnAirChannel[] vOnAirChannel = new OnAirChannel[iNumChannels];
                for (int i = 0; i < iNumChannels; i++)
                {
                    info[i] = new InfoChannel();
                    info[i].volumen = this.getVolumen(this.device, i);
                    info[i].channel = i;
                    vOnAirChannel[i] = new OnAirChannel();
                    vOnAirChannel[i].channel = i;
                    // The meter is read again here rather than reusing the stored level. Example:
                    // level 35 with threshold 20 gives true, while level 20 gives false.
                    vOnAirChannel[i].state = this.getVolumen(this.device, i) > sensibilityCalibrate[i];

                    Console.WriteLine("canal {0}: {1}", i, this.getVolumen(this.device, i));
                    Console.WriteLine("canal state {0}: {1}", i, vOnAirChannel[i].state);
                }

                if (this.volumenEvent != null) this.volumenEvent(info);
                if (this.onAirEvent != null) this.onAirEvent(vOnAirChannel);
            }
        }

        /// <summary>
        /// Lists only active capture endpoints and keeps the collection in the devices field.
        /// </summary>
        public MMDeviceCollection getDevices()
        {
            MMDeviceEnumerator deviceEnum = new MMDeviceEnumerator();
            this.devices = deviceEnum.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

            return this.devices;
        }

        /// <summary>
        /// iChannel empieza en 0.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="iChannel"></param>
        /// <returns></returns>
        private int getVolumen(MMDevice device, int iChannel)
        {
            int iVolumen = -1;
            // Peak values are fractions of full scale, so multiplying by 100 and rounding gives 0
            // to 100; for example 0.234 becomes 23. A null device or a negative channel yields -1.
            if (device != null && iChannel >= 0) iVolumen = (int)Math.Round(device.AudioMeterInformation.PeakValues[iChannel] * 100);
            return iVolumen;
        }

        public int getNumChannels(MMDevice device)
        {
            int iNumChannels = -1;
            // Channel count comes from the endpoint volume interface; a null device gives -1.
            if (device != null) iNumChannels = device.AudioEndpointVolume.Channels.Count;
            return iNumChannels;
        }

        private void CaptureOnDataAvailable(object sender, WaveInEventArgs waveInEventArgs)
        {
            if (device != null)
            {
                List<int> vVolumen = new List<int>();

                int iNumChannels = this.getNumChannels(this.device);
                

                for (int i = 0; i < iNumChannels; i++)
                {
                    vVolumen.Add(getVolumen(device, i));
                    Console.WriteLine("canal {0}: {1}", i, this.getVolumen(this.device, i));
                }
            }
        }

        /// <summary>
        /// Enganchar un microfono para hacer todo.
        /// </summary>
        /// <param name="device"></param>
        public void start(MMDevice device)
        {
            // Tears down any previous capture and calibration first, so calling start twice does
            // not leave two captures feeding the events.
            this.stop();
            this.device = device;

            this.sensibilityCalibrate = new Dictionary<int, int>();
            for (int i = 0; i < this.getNumChannels(device); i++)
            {
                this.sensibilityCalibrate.Add(i, 20);
            }

            this.waveIn = new WasapiCapture(device);
            this.waveIn.DataAvailable += new EventHandler<WaveInEventArgs>(waveIn_DataAvailable);
            if (this.waveIn != null) this.waveIn.StartRecording();
        }

        /// <summary>
        /// stop all event.
        /// </summary>
        public void stop()
        {
            // Calibration is stopped first because its timer reads from the device that is
            // released below.
            if (this.tCalibrate != null) this.stopTimerCalibrate();
            if (this.waveIn != null)
            {
                this.waveIn.DataAvailable -= new EventHandler<WaveInEventArgs>(waveIn_DataAvailable);
                this.waveIn.StopRecording();
                this.waveIn.Dispose();
                this.waveIn = null;

                this.device = null;
            }
        }

        public void calibrateSensibility()
        {
            if (this.device != null)
            {
                if (this.tCalibrate != null) this.stopTimerCalibrate();
                this.bufferVolCalibrate = new Dictionary<int, List<int>>();
                for (int i = 0; i < this.getNumChannels(device); i++)
                {
                    this.bufferVolCalibrate.Add(i, new List<int>());
                }
                
                this.tCalibrate = new System.Timers.Timer();
                this.tCalibrate.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
                // 200 ms ticks; with the stop condition in OnTimedEvent a run lasts 21 ticks,
                // about 4.2 seconds.
                this.tCalibrate.Interval = 200;
                this.tCalibrate.Enabled = true;
            }
        }

        private void stopTimerCalibrate()
        {
            this.tCalibrate.Stop();
            this.tCalibrate.Close();
            this.tCalibrate.Dispose();
            this.tCalibrate = null;
            this.iElapsedTimerCalibrate = 0;
        }

        /// <summary>
        /// Timer callback: appends each channel's current level to its buffer, reports progress,
        /// and finishes the calibration after the 21st tick.
        /// </summary>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            for (int i = 0; i < this.getNumChannels(device); i++)
            {
                List<int> vBuff = this.bufferVolCalibrate[i];
                vBuff.Add(this.getVolumen(this.device, i));

                if (!this.bufferVolCalibrate.ContainsKey(i))
                {
                    this.bufferVolCalibrate.Add(i, vBuff);
                }
                else
                {
                    this.bufferVolCalibrate[i] = vBuff;
                }

            }

            this.iElapsedTimerCalibrate++;
            // Progress counts down with integer division: tick 1 gives (19*2)/10 = 3, tick 15
            // gives 1, tick 20 gives 0.
            if (this.onProgressCalibrate != null) this.onProgressCalibrate(((20 - this.iElapsedTimerCalibrate) * 2) / 10);
            if (this.iElapsedTimerCalibrate > 20)
            {
                this.stopTimerCalibrate();
                for (int i = 0; i < this.getNumChannels(device); i++)
                {
                    // The new threshold is the loudest level sampled on that channel, so
                    // afterwards a channel is on air only when it exceeds everything heard during
                    // calibration.
                    this.sensibilityCalibrate[i] = this.bufferVolCalibrate[i].Max();
                }
            }
        }
    }
}
