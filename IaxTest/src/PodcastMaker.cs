/*
 * Runs every step that follows a recording in one call. It loads or builds the recording's info
 * and checks the 8 kHz WAV. It hands the audio to PodcastAudio, resamples and encodes it to an MP3
 * beside the WAV, and then rewrites that MP3's ID3 tag. The info record gets the MP3's name, size
 * and length and is saved before the feed is rebuilt, because PodcastFeed.Write builds the feed
 * only from the info files it finds in the folder.
 */
using System;
using System.IO;

namespace IaxTest
{
    /// <summary>
    /// From a finished recording to a ready podcast: the tailoring chain
    /// (PodcastAudio), the MP3 (Mp3Writer), the tags/art (Id3) and the feed
    /// (PodcastFeed). Pure of UI.
    /// </summary>
    public static class PodcastMaker
    {
        /// <summary>
        /// Everything that follows a recording: process it, encode it, tag it, refresh the feed.
        /// progress is called with a plain sentence at each step (or null). encode lets tests
        /// supply a stand-in for the MP3 encoder; null uses Mp3Writer.
        /// </summary>
        public static Result Make(string wavPath, RecordingSettings o,
            Action<string>? progress = null,
            Func<string, System.Collections.Generic.IEnumerable<float[]>, int, double>? encode = null)
        {
            // With no saved info file, a minimal record is built: the show is the name of the
            // WAV's folder ("Recordings" if that yields null), the start time is the file's
            // creation time, and the WAV's name is kept.
            RecordingInfo info = RecordingInfo.Load(RecordingInfo.PathFor(wavPath))
                ?? new RecordingInfo
                {
                    Show = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(wavPath))) ?? "Recordings",
                    Started = File.GetCreationTime(wavPath),
                    Wav = Path.GetFileName(wavPath),
                };

            progress?.Invoke("Podcast: evening out the audio...");
            short[] pcm = WavFile.Read(wavPath, out int rate);
            if (rate != PodcastAudio.Rate)
                throw new InvalidDataException($"Recordings are 8000 Hz; this one is {rate} Hz.");
            // 8000 * 5 is 40,000 samples, which is five seconds at the required 8000 Hz rate;
            // shorter input is refused before any processing.
            if (pcm.Length < 8000 * 5)
                throw new InvalidDataException("The recording is shorter than 5 seconds: nothing to make.");

            float[] audio = PodcastAudio.Process(pcm, o, out PodcastReport report);
            // Drops this method's reference to the raw samples so they need not stay reachable
            // while the MP3 is encoded.
            pcm = Array.Empty<short>();
            // Fewer than 8000 samples, one second, left after processing counts as nothing worth
            // publishing.
            if (audio.Length < 8000)
                throw new InvalidDataException(
                    "The recording is all silence (nothing left after the dead air is shortened): no MP3 made.");

            progress?.Invoke("Podcast: making the MP3...");
            string mp3Path = Path.ChangeExtension(wavPath, ".mp3");
            // The default encoder writes at 44100 Hz, the rate ResampleChunks converts to, takes
            // the blocks one at a time and returns the encoded length in seconds.
            encode ??= (path, chunks, kbps) =>
            {
                using var enc = new Mp3Writer(path, PodcastAudio.OutRate, kbps);
                foreach (float[] block in chunks)
                    enc.Write(block);
                enc.Finish();
                return enc.Seconds;
            };
            double seconds = encode(mp3Path,
                PodcastAudio.ResampleChunks(audio, PodcastAudio.Rate, PodcastAudio.OutRate, 44100),
                o.Mp3Kbps);

            string title = info.Title.Length > 0 ? info.Title : info.DefaultTitle();
            byte[]? cover = null;
            string mime = "image/jpeg";
            // Art is used only when the trimmed path names an existing file; its MIME type is PNG
            // for a .png extension in any letter case and JPEG otherwise.
            if (o.Artwork.Trim().Length > 0 && File.Exists(o.Artwork.Trim()))
            {
                cover = File.ReadAllBytes(o.Artwork.Trim());
                if (Path.GetExtension(o.Artwork).Equals(".png", StringComparison.OrdinalIgnoreCase))
                    mime = "image/png";
            }

            string author = o.AuthorFor(info.Callsign);
            // Without a saved description, the comment is assembled from the show and node, adding
            // " by" and the author only when there is one and the website only when one is set.
            Id3.Apply(mp3Path, new Id3.Tags(
                Title: title,
                Artist: author,
                Album: info.Show,
                Date: info.Started,
                Comment: info.Description.Length > 0 ? info.Description
                    : $"{info.Show}, recorded from AllStarLink node {info.Node}"
                      + (author.Length > 0 ? $" by {author}" : "") + "."
                      + (o.Website.Trim().Length > 0 ? " " + o.Website.Trim() : "")),
                cover, mime);

            info.Title = title;
            info.Mp3 = Path.GetFileName(mp3Path);
            info.Mp3Bytes = new FileInfo(mp3Path).Length;
            // Seconds are kept to one decimal, e.g. 93.64 is stored as 93.6.
            info.Mp3Seconds = Math.Round(seconds, 1);
            if (info.Wav.Length == 0)
                info.Wav = Path.GetFileName(wavPath);
            info.Save(RecordingInfo.PathFor(wavPath));

            string folder = Path.GetDirectoryName(Path.GetFullPath(wavPath))!;
            if (cover != null)
            {
                string artPath = Path.Combine(folder, "artwork" + Path.GetExtension(o.Artwork).ToLowerInvariant());
                // The folder's artwork copy is rewritten only when it is missing or its byte
                // length differs from the cover's.
                if (!File.Exists(artPath) || new FileInfo(artPath).Length != cover.Length)
                    File.WriteAllBytes(artPath, cover);
            }
            // No feed is written when no upload address is set, and FeedPath is then null.
            string? feedPath = o.HasUploadAddress ? PodcastFeed.Write(o, info.Show, folder, author) : null;

            // Deleting the WAV comes last, so an exception in any earlier step leaves it in place.
            if (!o.KeepWav)
                File.Delete(wavPath);

            return new Result(mp3Path, feedPath, report);
        }

        public sealed record Result(string Mp3Path, string? FeedPath, PodcastReport Report);
    }
}
