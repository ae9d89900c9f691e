/*
 * Console demo of MonitorCore. It lists each capture device with its channel count and quits if
 * there are none. It then prints every volume, on-air and calibration-progress event, monitors the
 * first device, starts a calibration after one second and returns 5.5 seconds later.
 */
using System;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using SoundLibrary;

namespace Example
{
    public class Program
    {
        public static void Main()
        {
            MonitorCore monitor = new MonitorCore();
            MMDeviceCollection devices = monitor.getDevices();
            if (devices.Count == 0)
            {
                Console.WriteLine("No hay dispositivos de captura.");
                return;
            }
            foreach (MMDevice device in devices)
            {
                Console.WriteLine("{0}: {1} canales", device.FriendlyName, monitor.getNumChannels(device));
            }

            monitor.volumenEvent += info => Console.WriteLine("volumen: " + string.Join(" ", info.Select(c => c.volumen)));
            monitor.onAirEvent += onAir => Console.WriteLine("on air: " + string.Join(" ", onAir.Select(c => c.state)));
            monitor.onProgressCalibrate += progress => Console.WriteLine("calibrando: {0} s", progress);

            monitor.start(devices[0]);
            Thread.Sleep(1000);
            monitor.calibrateSensibility();
            // Main returns without ever calling stop, so this wait is the only thing that gives
            // the calibration events time to print.
            Thread.Sleep(5500);
        }
    }
}
