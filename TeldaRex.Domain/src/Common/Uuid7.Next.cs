using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TeldaRex.Domain.Common;

public sealed partial class Uuid7
{
    /// <summary>
    /// RFC 9562 version 7: 48-bit Unix milliseconds, version 7, the 12-bit counter in rand_a,
    /// variant 10 and 62 random bits. When the counter is spent within one millisecond (or the
    /// clock steps back), the timestamp of the last id is carried forward by one millisecond, so
    /// ids never go backwards.
    /// </summary>
    private Guid Next(DateTimeOffset now)
    {
        long ms;
        int counter;
        lock (_gate)
        {
            ms = now.ToUnixTimeMilliseconds();
            if (ms > _lastMs)
            {
                _lastMs = ms;
                _counter = 0;
            }
            else if (_counter < CounterMax)
            {
                _counter++;
            }
            else
            {
                _lastMs++;
                _counter = 0;
            }
            ms = _lastMs;
            counter = _counter;
        }

        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes[8..]);
        BinaryPrimitives.WriteInt64BigEndian(bytes, ms << 16);
        bytes[6] = (byte)(0x70 | (counter >> 8));
        bytes[7] = (byte)counter;
        bytes[8] = (byte)(0x80 | (bytes[8] & 0x3F));
        return new Guid(bytes, bigEndian: true);
    }
}
