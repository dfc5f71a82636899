using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace CalibFromSettings
{
    static class Program
    {
        private static readonly int baudRate = 115200;
        private static readonly int numberOfDataBits = 8;
        private static readonly Parity parity = Parity.None;
        private static readonly StopBits numberOfStopBits = StopBits.One;
        private static readonly Handshake handshake = Handshake.None;
        private static readonly int serialReadTimeout = 500;
        private static readonly int serialWriteTimeout = 500;
        private static readonly int serialOpenMaxTries = 3;
        private static byte[] requestROIStart = new byte[11];
        private static readonly int obvolixVisionTimeout = 90 * 1000;   // msecs
        private static readonly string messageBoxTitle = "Obvolix ROI Calibration";

        const string logFileNameWithoutExtension = "calib_from_settings";
        private static string logFilePath;

        public static ObvolixSerialPort.ObvolixSerialPort serialPort;

        /// <summary>
        /// DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds.
        /// </summary>
        public static Func<long> GetTimeInMs = () => DateTime.Now.Ticks / 10000;

        static bool firstLog = true;
        static ReaderWriterLock locker = new ReaderWriterLock();
        private static void AppendLineToLog(string lineToAppend, bool newline = false)
        {
            // Only the first call of a run deletes the previous log, so each run's file holds just
            // that run. File.Delete does not throw when the file is absent.
            if (firstLog)
            {
                // we delete the old log file
                try
                {
                    locker.AcquireWriterLock(int.MaxValue);
                    File.Delete(logFilePath);
                }
                finally
                {
                    locker.ReleaseWriterLock();
                }

                firstLog = false;
            }

            // Print to the console:
            Console.WriteLine(lineToAppend);

            string toBeAppended = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // The optional leading "\n" leaves a blank line before the first entry of a run.
            toBeAppended = (newline ? "\n" : "") + "[" + toBeAppended + " (GMT)] " + lineToAppend;

            try
            {
                locker.AcquireWriterLock(int.MaxValue);
                // AppendAllLines creates the file if it does not exist and adds a line terminator
                // after the entry.
                File.AppendAllLines(logFilePath, new[] { toBeAppended });
            }
            finally
            {
                locker.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Closes the serial port if it was created, logs the end of the program and exits.
        /// </summary>
        public static void ExitCleanly()
        {
            // The NullReferenceException is caught because this can run before serialPort is
            // constructed, when config lookup or validation fails.
            try
            {
                serialPort.Close();     // we close the serial port
                AppendLineToLog("Serial port was closed successfully");
            }
            catch(NullReferenceException)
            { }

            AppendLineToLog("*** ROI Calibration uart control program EXITS ***");
            // Exit code 0 is returned on every path that goes through here, including error exits.
            Environment.Exit(0);
        }

        /// <summary>
        /// Logs the error message with its code, then carries out the operations that ExitCleanly() does
        /// </summary>
        private static void ExitWithErrorMessage(string errorMessageLog, int errorCode)
        {
            AppendLineToLog(errorMessageLog + " (error code " + errorCode + ")");
            ExitCleanly();
        }

        private static string retrieveValueFromConfigFile(string key)
        {
            // Environment.Exit inside ExitWithErrorMessage does not return, so the value below is
            // only read when the key exists.
            if (ConfigurationManager.AppSettings[key] == null)
            {
                ExitWithErrorMessage("Could not find application configuration file \"" + key + "\" key", 11);
            }
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// Maps a decimal digit to its ASCII code ('0' → 48 … '9' → 57); any other character falls
        /// back to 48, the same as '0'.
        /// </summary>
        private static byte convertCharToByte(char c)
        {
            if (c == '0')
                return 48;
            if (c == '1')
                return 49;
            if (c == '2')
                return 50;
            if (c == '3')
                return 51;
            if (c == '4')
                return 52;
            if (c == '5')
                return 53;
            if (c == '6')
                return 54;
            if (c == '7')
                return 55;
            if (c == '8')
                return 56;
            if (c == '9')
                return 57;

            // not a digit
            return 48;
        }

        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                // show a popup with an error message
                MessageBox.Show("args incompatible", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(-1);
            }

            // width - 400 to 1280
            string widthStr = args[0];
            // A width that is not an integer reads as 0, so it gets the out-of-range message below.
            int widthNum;
            int.TryParse(widthStr, out widthNum);
            // mode - 0 or 1
            string modeStr = args[1];

            if ((widthNum < 400) || (widthNum > 1280))
            {
                // show a popup with an error message
                MessageBox.Show("width incompatible", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(-1);
            }

            if ((modeStr != "0") && (modeStr != "1"))
            {
                // show a popup with an error message
                MessageBox.Show("comExpressMode incompatible", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(-1);
            }

            // The width is read as its four digits, zero-padded, most significant first, so 1280
            // gives posB0='1', posB1='2', posB2='8', posB3='0' and 800 gives '0', '8', '0', '0'.
            widthStr = widthNum.ToString("D4", CultureInfo.InvariantCulture);
            char posB3 = widthStr[3];
            char posB2 = widthStr[2];
            char posB1 = widthStr[1];
            char posB0 = widthStr[0];

            byte byte0 = convertCharToByte(posB0);
            byte byte1 = convertCharToByte(posB1);
            byte byte2 = convertCharToByte(posB2);
            byte byte3 = convertCharToByte(posB3);

            // The command is 11 bytes: a fixed 3-byte header, the four width digits in bytes 3 to
            // 6, then a fixed 4-byte trailer. For width 1280, bytes 3..6 are 49, 50, 56, 48.
            requestROIStart[0] = 65;
            requestROIStart[1] = 67;
            requestROIStart[2] = 65;
            requestROIStart[3] = byte0;
            requestROIStart[4] = byte1;
            requestROIStart[5] = byte2;
            requestROIStart[6] = byte3;
            requestROIStart[7] = 45;
            requestROIStart[8] = 69;
            requestROIStart[9] = 78;
            requestROIStart[10] = 68;

            // builds log file path and name
            // logFileNameWithoutExtension was set as constant
            logFilePath = logFileNameWithoutExtension + ".txt";

            // The log path must be set before this first log call, since it deletes and then
            // writes logFilePath.
            AppendLineToLog("*** ROI Calibration uart control program starts ***", true);
            string portName = "";
            // Mode "0" selects the Advantech port key and mode "1" the Congatec key; the checks
            // above guarantee one of them runs.
            if (modeStr == "0")
            {
                portName = retrieveValueFromConfigFile("serialPortNameAdvantech");
            }
            else if (modeStr == "1")
            {
                portName = retrieveValueFromConfigFile("serialPortNameCongatec");
            }

            // The comparison is case-insensitive, so "com3" is accepted as well as "COM3".
            if (!portName.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase))
            {
                ExitWithErrorMessage("The serial port name key in the config file WAS found but its content is invalid: it must start with \"COM\" (case insensitive)", 10);
            }

            serialPort = new ObvolixSerialPort.ObvolixSerialPort(portName, baudRate, numberOfDataBits, parity, numberOfStopBits,
                handshake, serialReadTimeout, serialWriteTimeout, serialOpenMaxTries, logFilePath);

            // if opening the serial port does not work, kill the program
            if (!serialPort.StartUART())
            {
                ExitWithErrorMessage("Error when trying to open the Serial Port " + portName, 12);
            }

            // wait 0.5 sec so that the connection is created
            Thread.Sleep(500);

            // Exceptions from sending are logged and the port is still closed and the exit is
            // logged.
            try
            {
                // Listening is started before the write so a reply arriving right after the
                // command is not missed.
                serialPort.StartListeningForPayload();

                // send data to the uart
                serialPort.WriteArrayToSerialPort(requestROIStart);
                serialPort.StopListeningForPayload();
            }
            catch (Exception e)
            {
                AppendLineToLog("Error when trying to send to the Serial Port " + portName + ": " + e.Message);
            }

            ExitCleanly();
        }
    }
}
