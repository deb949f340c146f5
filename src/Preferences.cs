/*
 * Keeps the output format, quality and destination chosen for video sources and for audio sources,
 * persisted as JSON in the user's local application data folder. Load reads the file and resets
 * invalid values, ForMedia merges the per-kind Batch with the top-level fields, Remember writes
 * the current settings into the Video or Audio batch, and Save writes the whole object through a
 * temporary file.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
namespace Velmevan.Media {
    sealed class Preferences {
        public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velmevan", "Media", "preferences.json");
        public string Destination = "", VideoFormat = "MP4", AudioFormat = "MP3";
        public int Quality = 1;
        /// <summary>
        /// Mixed is only read, as a fallback in ForMedia; Remember never assigns it.
        /// </summary>
        public Batch Video, Audio, Mixed;
        public sealed class Batch {
            public string Format;
            public int Quality = 1;
            public string Destination = "";
        }
        /// <summary>
        /// Any read or parse failure, including a missing file, yields defaults. Quality outside
        /// 0–2 becomes 1 and unknown formats fall back to MP4 or MP3.
        /// </summary>
        public static Preferences Load() {
            try {
                var preferences = new JavaScriptSerializer().Deserialize<Preferences>(File.ReadAllText(FilePath));
                if (preferences == null) return new Preferences();
                if (preferences.Quality < 0 || preferences.Quality > 2) preferences.Quality = 1;
                if (Array.IndexOf(new[] { "MP4", "MKV", "MOV", "WebM" }, preferences.VideoFormat) < 0) preferences.VideoFormat = "MP4";
                if (Array.IndexOf(ConversionSettings.AudioFormats, preferences.AudioFormat) < 0) preferences.AudioFormat = "MP3";
                preferences.Destination = preferences.Destination ?? "";
                return preferences;
            } catch { return new Preferences(); }
        }
        /// <summary>
        /// Returns a new Batch each time. With no Video, Audio or Mixed batch, a video source gets
        /// VideoFormat, Quality and Destination; a stored batch with an unknown format keeps its
        /// quality but takes VideoFormat or AudioFormat.
        /// </summary>
        public Batch ForMedia(bool hasVideo) {
            var item = (hasVideo ? Video : Audio) ?? Mixed;
            var format = hasVideo ? VideoFormat : AudioFormat;
            if (item == null) return new Batch { Format = format, Quality = Quality, Destination = Destination };
            var formats = hasVideo ? ConversionSettings.Formats : ConversionSettings.AudioFormats;
            return new Batch {
                Format = Array.IndexOf(formats, item.Format) >= 0 ? item.Format : format,
                Quality = item.Quality >= 0 && item.Quality <= 2 ? item.Quality : 1,
                Destination = item.Destination ?? ""
            };
        }
        public void Remember(bool hasVideo, ConversionSettings settings) {
            // Starting from ForMedia means a missing batch is first filled from Mixed or the
            // top-level fields.
            var item = ForMedia(hasVideo);
            item.Format = settings.Format;
            item.Quality = settings.Quality;
            if (!string.IsNullOrWhiteSpace(settings.Destination) || settings.Destination == "") item.Destination = settings.Destination;
            if (hasVideo) Video = item;
            else Audio = item;
        }
        public void Save() {
            // The random suffix keeps concurrent saves from sharing a temporary file. The existing
            // file is replaced only after the new content has been fully written.
            var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(this));
                // IO and access errors are swallowed, so a failed save leaves the previous file in
                // place and the temporary file is removed in finally.
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
                else File.Move(temp, FilePath);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            finally { if (File.Exists(temp)) try { File.Delete(temp); } catch (IOException) { } }
        }
    }
}
