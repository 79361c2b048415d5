using System;
using System.IO.Ports;
using Xlights;

namespace SerialPortController
{
	public class SerialPortController : ControllerBase
	{
		private const int READ_TIMEOUT = 1000;

		private SerialPort _port;

		public SerialPortController(IControllerConnectionMetadata connectionInfo)
			: base(connectionInfo)
		{
		}

		public override void SetChannel(IControllerChannelMetadata channelMetadata, bool powerOn, TimeSpan duration, IControllerLightMetadata metadata)
		{
			if ((channelMetadata == null) || !(channelMetadata is SerialPortControllerChannelMetadata))
				return;

			// Writes are skipped silently while the port is not open, so effects run before
			// OpenConnection are simply lost.
			if ((_port == null) || !_port.IsOpen)
				return;

			// One byte per command: the low seven bits carry the channel index and the top bit
			// carries the on/off state, so channel 5 on is 0x85 and off is 0x05. Indexes above 127
			// would spill into the state bit.
			byte[] buffer = new byte[] { (byte)(channelMetadata as SerialPortControllerChannelMetadata).Index };
			if (powerOn)
				buffer[0] |= 0x80;

			try {
				_port.Write(buffer, 0, 1);
			} catch (Exception) {
				// bury the exception as this can throw if the port is open but the hardware is disconnected
			}
		}

		public override void Clear()
		{
			if ((_port == null) || !_port.IsOpen)
				return;

            try
            {
                // 0xFF is sent as a single clear-all byte.
                _port.Write(new byte[] { 0xFF}, 0, 1);
            }
            catch (Exception)
            {
                // bury the exception as this can throw if the port is open but the hardware is disconnected
            }
		}

		public override void OpenConnection()
		{
			if ((ConnectionInfo == null) || !(ConnectionInfo is SerialPortControllerConnectionMetadata))
				return;
			
			var connectionInfo = ConnectionInfo as SerialPortControllerConnectionMetadata;
			// Without a port name nothing is opened and _port stays null, so later SetChannel and
			// Clear calls do nothing.
			if (string.IsNullOrEmpty(connectionInfo.Port))
				return;
			// Runs before the SerialPort is constructed so the port is prepared before Open.
			SerialPortFixer.Execute(connectionInfo.Port);

			_port = new SerialPort(connectionInfo.Port, connectionInfo.BaudRate, connectionInfo.Parity,
					connectionInfo.DataBits, connectionInfo.StopBits);
			_port.Handshake = connectionInfo.Handshake;
			// Bounds the ReadByte in ValidConnection to one second; on timeout ReadByte throws
			// rather than returning.
			_port.ReadTimeout = READ_TIMEOUT;
			_port.Open();

		}

		public override void CloseConnection()
		{
			try {
				if ((_port != null) && _port.IsOpen)
					_port.Close();
			} catch (Exception) {
				// Bury exception just in case as the port was at least attempted to be closed.
			}

			// Cleared even when Close fails, so IsOpen checks elsewhere treat the controller as
			// disconnected.
			_port = null;
		}

		public override bool ValidConnection()
		{

            // Echo check: sends 254 and expects the same byte back within READ_TIMEOUT. Without a
            // port from OpenConnection, or without the echo in time, the connection is not valid.
            if (_port == null)
                return false;
            _port.Write(new byte[] {254}, 0, 1);
            try {
                return _port.ReadByte() == 254;
            } catch (TimeoutException) {
                return false;
            }
		}
	}
}
