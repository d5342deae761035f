// Stand-in for the maker's IRISDevice library: the VICI valve types and the serial port they share.
// The valve is a device; this only sends its commands, it simulates nothing.
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace IRISDevice.Serial.VICIValco
{
    public enum ControllerType
    {
        VICI
    }

    public enum ValvePosition2
    {
        A,
        B
    }

    public class VICIControl<T>
    {
        private readonly string valveID;

        public string ValveID
        {
            get { return valveID; }
        }

        internal VICIControl(string valveID)
        {
            this.valveID = valveID;
        }
    }

    public class ViciValves
    {
        private readonly List<VICIControl<ValvePosition2>> devices = new List<VICIControl<ValvePosition2>>();
        private SerialPort comPort;

        public List<VICIControl<ValvePosition2>> Devices
        {
            get { return devices; }
        }

        /// <summary>
        /// One valve per settings entry: its ID, controller type, number of ports and of positions.
        /// </summary>
        public ViciValves(List<Tuple<string, ControllerType, int, int>> settings, string portName)
        {
            settings.ForEach(f => devices.Add(new VICIControl<ValvePosition2>(f.Item1)));
            try
            {
                comPort = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
                comPort.Open();
            }
            catch (Exception)
            {
                // The port stays closed, so the window still opens without a valve.
            }
        }

        internal void Send(string command)
        {
            if (comPort != null && comPort.IsOpen)
            {
                comPort.Write(command);
            }
        }
    }
}
