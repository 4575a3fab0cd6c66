/// <summary>
/// Scrambles data in place and returns the same array: each byte is XOR-ed with key[1], with the
/// previous input byte plus 3, and with one byte from a linear congruential generator. The
/// generator is seeded from key[0], key[2] and the length. For the first byte, the "previous" value
/// comes from the length and key[1].
/// </summary>
internal static class ByteCipher
{
    public static byte[] Transform(byte[] key, byte[] data)
    {
        byte salt = key[1];
        int length = data.Length;
        byte previous = (byte)((length + 11) ^ (salt + 7));
        uint seed = (uint)(key[0] | (key[2] << 8)) + ((uint)previous << 3);
        ushort pool = 0;

        for (int i = 0; i < length; i++)
        {
            // Each generator step yields two mask bytes, low byte first.
            if (i % 2 == 0)
            {
                seed = unchecked(seed * 214013u + 2531011u);
                pool = (ushort)(seed >> 16);
            }

            byte mask = (byte)(pool & 0xFF);
            pool = (ushort)(pool >> 8);

            byte original = data[i];
            data[i] = (byte)(original ^ salt ^ (previous + 3) ^ mask);
            previous = original;
        }

        return data;
    }
}
