/*
 * Drives MonitorCore against the stub devices. Each test writes WAV files with constant levels to
 * the temp folder and publishes them through CAPTURE_DEVICES. It collects MonitorCore's events
 * into blocking queues and waits for them one at a time. The tests check volume percentages and
 * on-air states per channel, the calibration countdown and its effect, the no-device case, and
 * that switching devices or stopping changes or ends the events.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Xunit;

namespace SoundLibrary.Tests
{
    // Una sola clase: todas las pruebas comparten CAPTURE_DEVICES.
    public class MonitorCoreTests
    {
        /// <summary>
        /// Un dispositivo de captura: medio segundo por pasaje, con un nivel constante en cada canal.
        /// </summary>
        private static string device(string name, params float[][] passages)
        {
            // Files with the same name are overwritten, so the stereo device used by two tests is
            // rewritten each time.
            string file = Path.Combine(Path.GetTempPath(), name + ".wav");
            // The channel count comes from the first passage, so every passage must have that many
            // levels or the frames written below misalign.
            using (WaveFileWriter writer = new WaveFileWriter(file, new WaveFormat(8000, 16, passages[0].Length)))
            {
                foreach (float[] levels in passages)
                {
                    // Each call writes one frame, one sample per channel; 4000 frames at 8000 Hz
                    // make the half second per passage.
                    for (int i = 0; i < 4000; i++) writer.WriteSamples(levels, 0, levels.Length);
                }
            }
            return file;
        }

        private static void capture(params string[] files)
        {
            // Joined with the same separator the stub splits on, and it replaces the whole list,
            // so devices written by earlier tests are no longer listed.
            Environment.SetEnvironmentVariable("CAPTURE_DEVICES", string.Join(Path.PathSeparator, files));
        }

        private static T next<T>(BlockingCollection<T> events)
        {
            // Blocks at most 2000 ms; a missing event fails the test with the message instead of
            // hanging.
            Assert.True(events.TryTake(out T item, 2000), "no llega el evento");
            return item;
        }

        /// <summary>
        /// El primer evento entero tras vaciar la cola: uno en curso pudo empezar antes.
        /// </summary>
        private static T nextAfter<T>(BlockingCollection<T> events)
        {
            // The drain does not block. This helper is used right after a state change, so the
            // value returned reflects the new state.
            while (events.TryTake(out _)) { }
            next(events);
            return next(events);
        }

        [Fact]
        public void LevelsAndOnAirFollowEachChannel()
        {
            MonitorCore monitor = new MonitorCore();
            BlockingCollection<InfoChannel[]> levels = new BlockingCollection<InfoChannel[]>();
            BlockingCollection<OnAirChannel[]> onAir = new BlockingCollection<OnAirChannel[]>();
            // The handlers may run off the test thread; BlockingCollection lets them add while the
            // test thread waits in next.
            monitor.volumenEvent += info => levels.Add(info);
            monitor.onAirEvent += states => onAir.Add(states);
            capture(device("stereo", new[] { 0.5f, 0.1f }));

            MMDevice mic = monitor.getDevices().Single();
            Assert.Equal(2, monitor.getNumChannels(mic));
            monitor.start(mic);

            // Peaks of 0.5 and 0.1 must read as 50 and 10, so volumen is a percentage.
            Assert.Equal(new[] { 50, 10 }, next(levels).Select(c => c.volumen));
            // Before any calibration, 50 must count as on air and 10 must not.
            Assert.Equal(new[] { true, false }, next(onAir).Select(c => c.state));
        }

        [Fact]
        public void CalibrationTakesChannelOffAirUpToItsLoudestLevel()
        {
            MonitorCore monitor = new MonitorCore();
            BlockingCollection<OnAirChannel[]> onAir = new BlockingCollection<OnAirChannel[]>();
            BlockingCollection<int> progress = new BlockingCollection<int>();
            monitor.onAirEvent += states => onAir.Add(states);
            monitor.onProgressCalibrate += seconds => progress.Add(seconds);
            // The file loops 0.5 s at 0.5, then 0.5 s at 0.3. Any calibration longer than a second
            // therefore hears 0.5, and afterwards no window is louder, so the channel must stay
            // off air.
            capture(device("loud", new[] { 0.5f }, new[] { 0.3f }));
            monitor.start(monitor.getDevices()[0]);
            Assert.True(next(onAir)[0].state);

            monitor.calibrateSensibility();
            monitor.calibrateSensibility(); // la segunda vuelve a empezar, no suma otro reloj

            // Exactly 21 values, from 3 down to 0; after them the queue must be empty.
            int[] countdown = Enumerable.Range(0, 21).Select(i => next(progress)).ToArray();
            Assert.Equal(3, countdown.First());
            Assert.Equal(0, countdown.Last());
            Assert.False(nextAfter(onAir)[0].state);
            // Ten more events span several loops of both passages, including the 0.5 one.
            for (int i = 0; i < 10; i++) Assert.False(next(onAir)[0].state);
            Assert.False(progress.TryTake(out _));
        }

        [Fact]
        public void WithoutDeviceThereAreNoChannelsNorCalibration()
        {
            MonitorCore monitor = new MonitorCore();
            BlockingCollection<int> progress = new BlockingCollection<int>();
            monitor.onProgressCalibrate += seconds => progress.Add(seconds);

            // A null device reports -1 channels.
            Assert.Equal(-1, monitor.getNumChannels(null));
            monitor.calibrateSensibility();
            // Waits half a second to show that calibrating with no started device sends no
            // progress.
            Assert.False(progress.TryTake(out _, 500));
        }

        [Fact]
        public void SecondStartMonitorsTheNewDeviceUntilStop()
        {
            MonitorCore monitor = new MonitorCore();
            BlockingCollection<InfoChannel[]> levels = new BlockingCollection<InfoChannel[]>();
            BlockingCollection<int> progress = new BlockingCollection<int>();
            monitor.volumenEvent += info => levels.Add(info);
            monitor.onProgressCalibrate += seconds => progress.Add(seconds);
            capture(device("stereo", new[] { 0.5f, 0.1f }), device("mono", new[] { 0.3f }));
            MMDeviceCollection mics = monitor.getDevices();

            monitor.start(mics[0]);
            // Waits for one event so the first device is really being monitored before switching.
            next(levels);
            monitor.start(mics[1]);

            // A single channel at 30 shows that only the mono device at 0.3 is now read.
            Assert.Equal(new[] { 30 }, nextAfter(levels).Select(c => c.volumen));

            monitor.calibrateSensibility();
            monitor.stop();
            // The sleep lets events already under way arrive so they can be drained. Then 500 ms
            // with no level and no progress shows that stop also ends the calibration started just
            // before.
            System.Threading.Thread.Sleep(200);
            while (levels.TryTake(out _)) { }
            Assert.False(levels.TryTake(out _, 500) || progress.TryTake(out _));
        }
    }
}
