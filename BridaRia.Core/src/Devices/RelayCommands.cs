namespace BridaRia.Core.Devices;

/// <summary>
/// Los bytes que mandan la orden, según el tipo de relé de la configuración:
/// con 0, 1, 2 o 4 cambia el formato; cualquier otro usa el formato por defecto.
/// </summary>
public static class RelayCommands
{
    private const byte CarriageReturn = 0x0D;

    /// <summary>La orden para abrir.</summary>
    public static byte[] Open(int relayType)
    {
        byte[] command;
        // Type 3 and any value not listed fall through to the default format. A new array is built
        // on every call, so callers may keep or change it.
        switch (relayType)
        {
            case 0: command = new byte[] { 0xF0, 0xA0, 0x01, 0x53, 0x00 }; break;
            case 1: command = new byte[] { 0xA0, 0x01, 0x01, 0xA2, 0x00 }; break;
            case 2: command = new byte[] { 0xA0, 0x01, 0x01, 0xA2 }; break;
            case 4: command = new byte[] { (byte)'X', CarriageReturn }; break;
            default: command = new byte[] { 0xF0, 0xA0, 0x00, 0x53 }; break;
        }

        return command;
    }

    /// <summary>
    /// Uses the same relay-type mapping as Open, with the same default for values not listed.
    /// </summary>
    public static byte[] Close(int relayType)
    {
        byte[] command;
        switch (relayType)
        {
            case 0: command = new byte[] { 0xF0, 0xA0, 0x00, 0x53, 0x00 }; break;
            case 1: command = new byte[] { 0xA0, 0x01, 0x04, 0xA5, 0x00 }; break;
            case 2: command = new byte[] { 0xA0, 0x01, 0x00, 0xA1 }; break;
            case 4: command = new byte[] { (byte)'Y', CarriageReturn }; break;
            default: command = new byte[] { 0xF0, 0xA0, 0x00, 0x55 }; break;
        }

        return command;
    }
}
