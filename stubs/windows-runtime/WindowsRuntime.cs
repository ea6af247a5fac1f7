/*
 * Stand-in for the Windows Runtime PDF and OCR types that WinPdfReader calls (Windows.Data.Pdf,
 * Windows.Media.Ocr, Windows.Graphics.Imaging, Windows.Storage.Streams, Windows.Globalization,
 * Windows.Foundation), which Mono does not have. Only the members WinPdfReader calls exist. The work
 * is handed on to Debian's packages: pdfinfo and pdftoppm (poppler-utils) give the page count and
 * size and render a page; tesseract (tesseract-ocr, tesseract-ocr-jpn) returns the words with their
 * boxes. Every operation runs when it is started and is already finished when it is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Windows.Foundation
{
    /// <summary>
    /// Data passes between these types as raw bytes: DataWriter fills the MemoryStream inside
    /// InMemoryRandomAccessStream, PdfDocument copies it to a temporary file for poppler, the
    /// rendered PNG is written back into the stream, and BitmapDecoder and SoftwareBitmap carry
    /// those PNG bytes on to tesseract.
    /// </summary>
    public enum AsyncStatus { Started, Completed, Canceled, Error }
    public struct Rect { public double X, Y, Width, Height; }
    public struct Size { public double Width, Height; }
    public interface IAsyncAction { AsyncStatus Status { get; } void GetResults(); }
    public interface IAsyncOperation<T> { AsyncStatus Status { get; } T GetResults(); }
    /// <summary>An operation run at once; GetResults gives its value or rethrows its failure.</summary>
    public sealed class Done<T> : IAsyncOperation<T>, IAsyncAction
    {
        readonly T value; readonly Exception error;
        public Done(Func<T> work) { try { value = work(); } catch (Exception e) { error = e; } }
        public AsyncStatus Status { get { return error == null ? AsyncStatus.Completed : AsyncStatus.Error; } }
        public T GetResults() { if (error != null) throw error; return value; }
        void IAsyncAction.GetResults() { GetResults(); }
    }
    public static class Tool
    {
        /// <summary>Runs a command-line tool and returns its standard output; a non-zero exit throws.</summary>
        public static string Run(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            using (var p = Process.Start(info))
            {
                var error = p.StandardError.ReadToEndAsync(); string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + ": " + error.Result.Trim());
                return output;
            }
        }
        public static string Temporary(string extension) { return Path.Combine(Path.GetTempPath(), "winrt-" + Guid.NewGuid().ToString("N") + extension); }
    }
}

namespace Windows.Globalization
{
    public sealed class Language { public Language(string tag) { LanguageTag = tag; } public string LanguageTag { get; private set; } }
}

namespace Windows.Storage { }

namespace Windows.Storage.Streams
{
    using Windows.Foundation;
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Memory = new MemoryStream();
        public void Seek(ulong position) { Memory.Position = (long)position; }
        public void Dispose() { Memory.Dispose(); }
    }
    public sealed class DataWriter : IDisposable
    {
        InMemoryRandomAccessStream stream; readonly MemoryStream pending = new MemoryStream();
        public DataWriter(InMemoryRandomAccessStream target) { stream = target; }
        public void WriteBytes(byte[] bytes) { pending.Write(bytes, 0, bytes.Length); }
        public IAsyncOperation<uint> StoreAsync() { return new Done<uint>(() => { var n = (uint)pending.Length; pending.WriteTo(stream.Memory); pending.SetLength(0); return n; }); }
        public void DetachStream() { stream = null; }
        /// <summary>
        /// Disposing leaves the target stream open whether or not DetachStream ran, unlike Windows,
        /// where disposing a DataWriter that is still attached also closes its stream.
        /// </summary>
        public void Dispose() { pending.Dispose(); }
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Foundation;
    using Windows.Storage.Streams;
    public sealed class PdfPageRenderOptions { public uint DestinationWidth { get; set; } public uint DestinationHeight { get; set; } }
    /// <summary>Keeps the PDF in a temporary file for poppler; the file goes when the process ends or the document is collected.</summary>
    public sealed class PdfDocument
    {
        readonly string file; readonly List<Size> sizes = new List<Size>();
        PdfDocument(byte[] pdf)
        {
            file = Tool.Temporary(".pdf"); File.WriteAllBytes(file, pdf);
            int count = int.Parse(Regex.Match(Tool.Run("pdfinfo", file), @"^Pages:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value);
            foreach (Match m in Regex.Matches(Tool.Run("pdfinfo", "-f", "1", "-l", count.ToString(), file), @"^Page\s+\d+\s+size:\s+([\d.]+)\s+x\s+([\d.]+)", RegexOptions.Multiline))
                sizes.Add(new Size { Width = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), Height = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) });
        }
        ~PdfDocument() { try { File.Delete(file); } catch { } }
        public static IAsyncOperation<PdfDocument> LoadFromStreamAsync(InMemoryRandomAccessStream stream)
        { return new Done<PdfDocument>(() => new PdfDocument(stream.Memory.ToArray().Skip((int)stream.Memory.Position).ToArray())); }
        public uint PageCount { get { return (uint)sizes.Count; } }
        public PdfPage GetPage(uint index) { return new PdfPage(file, (int)index + 1, sizes[(int)index]); }
    }
    public sealed class PdfPage : IDisposable
    {
        readonly string file; readonly int number;
        internal PdfPage(string pdf, int page, Size size) { file = pdf; number = page; Size = size; }
        public Size Size { get; private set; }
        /// <summary>Renders the page as PNG at the requested pixel size into the stream.</summary>
        public IAsyncAction RenderToStreamAsync(InMemoryRandomAccessStream stream, PdfPageRenderOptions options)
        {
            return new Done<bool>(() =>
            {
                string prefix = Tool.Temporary("");
                Tool.Run("pdftoppm", "-f", number.ToString(), "-l", number.ToString(), "-png", "-singlefile", "-scale-to-x", options.DestinationWidth.ToString(), "-scale-to-y", options.DestinationHeight.ToString(), file, prefix);
                try { byte[] png = File.ReadAllBytes(prefix + ".png"); stream.Memory.SetLength(0); stream.Memory.Write(png, 0, png.Length); } finally { File.Delete(prefix + ".png"); }
                return true;
            });
        }
        public void Dispose() { }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Foundation;
    using Windows.Storage.Streams;
    public enum BitmapPixelFormat { Bgra8 }
    public enum BitmapAlphaMode { Premultiplied }
    /// <summary>Holds the encoded page image as it was rendered.</summary>
    public sealed class SoftwareBitmap : IDisposable { internal byte[] Png; public void Dispose() { } }
    public sealed class BitmapDecoder
    {
        byte[] png;
        public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream) { return new Done<BitmapDecoder>(() => new BitmapDecoder { png = stream.Memory.ToArray() }); }
        /// <summary>
        /// The pixel format and alpha mode are ignored and the PNG bytes pass through unchanged,
        /// unlike Windows, which decodes the image into a bitmap of the requested format.
        /// </summary>
        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha) { return new Done<SoftwareBitmap>(() => new SoftwareBitmap { Png = png }); }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;
    public sealed class OcrWord { public string Text { get; internal set; } public Rect BoundingRect { get; internal set; } }
    public sealed class OcrLine { public IReadOnlyList<OcrWord> Words { get; internal set; } }
    public sealed class OcrResult { public IReadOnlyList<OcrLine> Lines { get; internal set; } }
    /// <summary>Recognises with tesseract; a language is usable when tesseract lists its data.</summary>
    public sealed class OcrEngine
    {
        readonly string languages;
        OcrEngine(string tesseractLanguages) { languages = tesseractLanguages; }
        /// <summary>The longest image side this stand-in renders.</summary>
        public static uint MaxImageDimension { get { return 10000; } }
        static string[] Installed() { try { return Tool.Run("tesseract", "--list-langs").Split('\n').Select(l => l.Trim()).Where(l => Regex.IsMatch(l, "^[a-z_]+$")).ToArray(); } catch { return new string[0]; } }
        static string Tag(string tesseract) { return tesseract == "jpn" ? "ja" : tesseract == "eng" ? "en-US" : tesseract; }
        public static IReadOnlyList<Language> AvailableRecognizerLanguages { get { return Installed().Where(l => l != "osd").Select(l => new Language(Tag(l))).ToList(); } }
        /// <summary>Japanese reads with English beside it, so Latin letters and digits stay readable.</summary>
        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            var installed = Installed(); var wanted = installed.FirstOrDefault(l => Tag(l) == language.LanguageTag || l == language.LanguageTag);
            return wanted == null ? null : new OcrEngine(wanted + (wanted != "eng" && installed.Contains("eng") ? "+eng" : ""));
        }
        /// <summary>
        /// Picks English whenever tesseract has it and ignores the user's profile languages, unlike
        /// Windows, which uses the first profile language that OCR supports.
        /// </summary>
        public static OcrEngine TryCreateFromUserProfileLanguages() { return Installed().Contains("eng") ? new OcrEngine("eng") : null; }
        /// <summary>Reads tesseract's TSV: each row of level 5 is a word, grouped into lines by block, paragraph and line number.</summary>
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new Done<OcrResult>(() =>
            {
                string image = Tool.Temporary(".png"); File.WriteAllBytes(image, bitmap.Png);
                string tsv; try { tsv = Tool.Run("tesseract", image, "stdout", "-l", languages, "--psm", "4", "tsv"); } finally { File.Delete(image); }
                var lines = new List<OcrLine>(); var words = new List<OcrWord>(); string key = null;
                foreach (var row in tsv.Split('\n').Skip(1).Select(r => r.TrimEnd('\r').Split('\t')).Where(r => r.Length >= 12 && r[0] == "5" && r[11].Trim().Length > 0))
                {
                    string line = row[2] + "/" + row[3] + "/" + row[4];
                    if (line != key && words.Count > 0) { lines.Add(new OcrLine { Words = words }); words = new List<OcrWord>(); }
                    key = line;
                    words.Add(new OcrWord { Text = row[11].Trim(), BoundingRect = new Rect { X = double.Parse(row[6]), Y = double.Parse(row[7]), Width = double.Parse(row[8]), Height = double.Parse(row[9]) } });
                }
                if (words.Count > 0) lines.Add(new OcrLine { Words = words });
                return new OcrResult { Lines = lines };
            });
        }
    }
}
