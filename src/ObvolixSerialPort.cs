using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace ObvolixSerialPort
{
    public class ObvolixSerialPort
    {
        private readonly SerialPort serialPort;
        private readonly int openMaxTries;
        private readonly string logFilePath;
        private readonly object logLock = new object();
        private Thread listeningThread;
        private volatile bool listening;

        public ObvolixSerialPort(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits,
            Handshake handshake, int readTimeout, int writeTimeout, int openMaxTries, string logFilePath)
        {
            serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            serialPort.Handshake = handshake;
            serialPort.ReadTimeout = readTimeout;
            serialPort.WriteTimeout = writeTimeout;
            this.openMaxTries = openMaxTries;
            this.logFilePath = logFilePath;
        }

        /// <summary>
        /// Opens the serial port with up to openMaxTries tries; returns false when every try failed.
        /// </summary>
        public bool StartUART()
        {
            for (int tryNumber = 1; tryNumber <= openMaxTries; tryNumber++)
            {
                try
                {
                    serialPort.Open();
                    AppendLineToLog("Serial port " + serialPort.PortName + " was opened");
                    return true;
                }
                catch (Exception e)
                {
                    AppendLineToLog("Try " + tryNumber + " to open the serial port " + serialPort.PortName + " failed: " + e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Starts a background thread that logs every payload the device sends.
        /// </summary>
        public void StartListeningForPayload()
        {
            listening = true;
            listeningThread = new Thread(ListenForPayload) { IsBackground = true };
            listeningThread.Start();
        }

        /// <summary>
        /// Ends the listening thread; the read timeout lets it see the stop.
        /// </summary>
        public void StopListeningForPayload()
        {
            listening = false;
            listeningThread.Join();
        }

        public void WriteArrayToSerialPort(byte[] data)
        {
            serialPort.Write(data, 0, data.Length);
            AppendLineToLog("Sent to the serial port: " + Encoding.ASCII.GetString(data));
        }

        /// <summary>
        /// Ends the listening thread if it still runs, so it reads no closed port, then closes the port.
        /// </summary>
        public void Close()
        {
            if (listening)
                StopListeningForPayload();
            serialPort.Close();
        }

        private void ListenForPayload()
        {
            byte[] buffer = new byte[256];
            while (listening)
            {
                try
                {
                    // Read returns 0 only when the device has hung up: there is no payload to log.
                    int count = serialPort.Read(buffer, 0, buffer.Length);
                    if (count > 0)
                        AppendLineToLog("Payload received: " + Encoding.ASCII.GetString(buffer, 0, count));
                }
                catch (TimeoutException)
                { }
            }
        }

        private void AppendLineToLog(string lineToAppend)
        {
            Console.WriteLine(lineToAppend);
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            lock (logLock)
            {
                File.AppendAllLines(logFilePath, new[] { "[" + timestamp + " (GMT)] " + lineToAppend });
            }
        }
    }
}
