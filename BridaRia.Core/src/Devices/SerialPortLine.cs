/*
 * Serial line over System.IO.Ports: Open sets up a 9600-baud port with 8 data bits, no parity and
 * one stop bit, and returns a wrapper only once the port has opened; Write and Dispose go straight
 * to that port.
 */
using System.IO.Ports;

namespace BridaRia.Core.Devices;

/// <summary>El puerto serial de verdad: llama directo al .NET.</summary>
public sealed class SerialPortLine : ISerialLine
{
    private const int BaudRate = 9600;
    private const int DataBits = 8;
    private const int WriteTimeoutMs = 2000;

    private readonly SerialPort _port;

    private SerialPortLine(SerialPort port) => _port = port;

    public static ISerialLine Open(string portName)
    {
        SerialPort port = new(portName, BaudRate, Parity.None, DataBits, StopBits.One)
        {
            // Sin DTR algunas puertas no reaccionan.
            DtrEnable = true,
            WriteTimeout = WriteTimeoutMs
        };

        try
        {
            port.Open();
        }
        catch
        {
            // A port that failed to open is disposed before the original exception is rethrown, so
            // the caller gets no wrapper.
            port.Dispose();
            throw;
        }

        return new SerialPortLine(port);
    }

    public bool IsOpen => _port.IsOpen;

    public void Write(byte[] data) => _port.Write(data, 0, data.Length);

    public void Dispose() => _port.Dispose();
}
