using System;
using System.IO.Ports;

namespace PC_COMPort
{
    /// <summary>
    /// Raised with the text received on the serial port
    /// </summary>
    /// <param name="sender">Port manager that received the text</param>
    /// <param name="data">Text as it arrived</param>
    public delegate void DataReceived(object sender, string data);

    /// <summary>
    /// Serial port connection to the device
    /// </summary>
    public class COMPortManager
    {
        #region Transmission Types

        public enum TransmissionType
        {
            Text
        }

        #endregion

        #region Variable Declaration

        private SerialPort _serialPort;

        /// <summary>
        /// How data is written to the port
        /// </summary>
        public TransmissionType CurrentTransmissionType { get; set; }

        public event DataReceived OnDataReceived;

        #endregion

        #region Methods

        /// <summary>
        /// Define the serial port settings
        /// </summary>
        /// <param name="baudRate">Baud rate, for example "57600"</param>
        /// <param name="parity">Parity as the number of System.IO.Ports.Parity, "0" is none</param>
        /// <param name="stopBits">Stop bits as the number of System.IO.Ports.StopBits, "1" is one</param>
        /// <param name="dataBits">Data bits, for example "8"</param>
        /// <param name="portName">Name or path of the port</param>
        public COMPortManager(string baudRate, string parity, string stopBits, string dataBits, string portName)
        {
            _serialPort = new SerialPort(portName, Int32.Parse(baudRate), (Parity)Int32.Parse(parity), Int32.Parse(dataBits), (StopBits)Int32.Parse(stopBits));
            _serialPort.DataReceived += new SerialDataReceivedEventHandler(_serialPort_DataReceived);
        }

        /// <summary>
        /// Open the port
        /// </summary>
        /// <returns>If the port could be opened</returns>
        public bool OpenPort()
        {
            try
            {
                _serialPort.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Close the port
        /// </summary>
        public void ClosePort()
        {
            _serialPort.Close();
        }

        /// <summary>
        /// Write text to the port
        /// </summary>
        /// <param name="data">Text to write</param>
        public void WriteData(string data)
        {
            _serialPort.Write(data);
        }

        private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string data = _serialPort.ReadExisting();
            if (data != string.Empty && OnDataReceived != null)
            {
                OnDataReceived(this, data);
            }
        }

        #endregion
    }
}
