/*
 * Reads a 16-bit PCM WAV file into mono samples (stereo and wider are averaged down) with the
 * rate from its header. A data size of 0 or past the end of the file, as a recording cut short
 * leaves, reads to the end of the file.
 */
namespace IaxTest;

public static class WavFile
{
    public static short[] Read(string path, out int rate)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        if (r.BaseStream.Length < 12 || new string(r.ReadChars(4)) != "RIFF")
            throw new InvalidDataException("This is not a WAV file.");
        r.ReadInt32();
        if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("This is not a WAV file.");
        int channels = 0, bits = 0;
        rate = 0;
        while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
        {
            string id = new(r.ReadChars(4));
            long size = r.ReadUInt32();
            long start = r.BaseStream.Position;
            if (id == "fmt ")
            {
                short format = r.ReadInt16();
                channels = r.ReadInt16();
                rate = r.ReadInt32();
                r.ReadInt32(); r.ReadInt16();
                bits = r.ReadInt16();
                if ((format != 1 && format != -2) || bits != 16 || channels < 1)
                    throw new InvalidDataException("Only 16-bit PCM WAV files can be read.");
            }
            else if (id == "data")
            {
                if (channels == 0) throw new InvalidDataException("The WAV file has no format chunk before its audio.");
                long left = r.BaseStream.Length - start;
                if (size == 0 || size > left) size = left;
                int frames = (int)(size / (2 * channels));
                var pcm = new short[frames];
                for (int i = 0; i < frames; i++)
                {
                    int sum = 0;
                    for (int c = 0; c < channels; c++) sum += r.ReadInt16();
                    pcm[i] = (short)(sum / channels);
                }
                return pcm;
            }
            r.BaseStream.Position = start + size + (size & 1);
        }
        throw new InvalidDataException("The WAV file has no audio data.");
    }
}
