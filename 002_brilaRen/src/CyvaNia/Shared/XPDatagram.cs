using System;
using System.Collections.Generic;

namespace CyvaNia.Shared;

/// <summary>
/// X-Plane UDP datagram builder. Pure byte-buffer logic, no socket dependency
/// (the caller owns the socket).
/// </summary>
public class XPDatagram
{
    public List<byte> Bytes { get; set; }

    public XPDatagram()
    {
        Bytes = new List<byte>();
    }

    public byte[] Get()
    {
        return Bytes.ToArray();
    }

    // Numbers are always written little-endian, whatever the host byte order.

    public void Add(byte value)
    {
        Bytes.Add(value);
    }

    /// <summary>
    /// GetBytes follows host order, so on a big-endian host the bytes are reversed to keep the
    /// little-endian layout.
    /// </summary>
    public void Add(int value)
    {
        var data = BitConverter.GetBytes(value);
        if (BitConverter.IsLittleEndian)
        {
            Bytes.Add(data[0]);
            Bytes.Add(data[1]);
            Bytes.Add(data[2]);
            Bytes.Add(data[3]);
        }
        else
        {
            Bytes.Add(data[3]);
            Bytes.Add(data[2]);
            Bytes.Add(data[1]);
            Bytes.Add(data[0]);
        }
    }

    /// <summary>
    /// Same byte reordering as for int, applied to the IEEE single-precision bytes.
    /// </summary>
    public void Add(float value)
    {
        var data = BitConverter.GetBytes(value);
        if (BitConverter.IsLittleEndian)
        {
            Bytes.Add(data[0]);
            Bytes.Add(data[1]);
            Bytes.Add(data[2]);
            Bytes.Add(data[3]);
        }
        else
        {
            Bytes.Add(data[3]);
            Bytes.Add(data[2]);
            Bytes.Add(data[1]);
            Bytes.Add(data[0]);
        }
    }

    /// <summary>
    /// Each char keeps only its low byte, so characters above U+00FF are truncated; a zero
    /// terminator is always appended.
    /// </summary>
    public void Add(string value)
    {
        foreach (var c in value)
            Bytes.Add((byte) c);
        Bytes.Add(0);
    }

    // Pad the datagram with `filler` bytes until it is exactly `count` long.
    public void FillTo(int count, byte filler = 0)
    {
        // Does nothing when the buffer is already count bytes or longer; it never truncates.
        for (var i = Bytes.Count; i < count; i++)
            Bytes.Add(filler);
    }

    public int Len
    {
        get { return Bytes.Count; }
    }
}
