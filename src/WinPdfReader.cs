/*
 * Renders selected PDF pages to bitmaps, runs Windows OCR on each, and rebuilds the recognized
 * words into plain text lines with tab or space separators. Read copies the file into an in-memory
 * stream, loads it as a PdfDocument, clamps the page range and processes pages one at a time. Each
 * page is scaled, decoded to a SoftwareBitmap and recognized; its words are clustered into rows by
 * vertical center, and JoinWords orders each row left to right. Every WinRT asynchronous call goes
 * through Wait or WaitAction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace HouseholdLedger
{
    /// <summary>
    /// PDFの「見えている表」そのものを文字として取り出す。
    /// （PDF内部の文字列情報ではなく、表示されている文字を読む方式）
    /// Windows標準のOCRを使う。
    /// </summary>
    public static class WinPdfReader
    {
        /// <summary>
        /// Polls every 30 ms until the operation leaves the Started state, then calls GetResults,
        /// which returns the value or surfaces a failure; cancellation requested through the token
        /// is not seen here.
        /// </summary>
        static async Task<T> Wait<T>(Windows.Foundation.IAsyncOperation<T> operation)
        {
            while (operation.Status == Windows.Foundation.AsyncStatus.Started)
                await Task.Delay(30);
            return operation.GetResults();
        }

        static async Task WaitAction(Windows.Foundation.IAsyncAction operation)
        {
            while (operation.Status == Windows.Foundation.AsyncStatus.Started)
                await Task.Delay(30);
            operation.GetResults();
        }

        /// <summary>使えるOCRの言語一覧。</summary>
        public static string[] Languages()
        {
            return OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToArray();
        }

        /// <summary>読み取った単語を、列区切りを保ったまま1行にまとめる。</summary>
        static string JoinWords(IEnumerable<OcrWord> words)
        {
            var sb = new StringBuilder();
            OcrWord prev = null;
            // Sorting by left edge makes the output order follow the page, whatever order the
            // caller passes the words in.
            foreach (var w in words.OrderBy(w => w.BoundingRect.X))
            {
                if (prev != null)
                {
                    // Gap is this word's left edge minus the previous word's right edge; heights
                    // below 12 are raised to 12, so tiny glyphs do not shrink the thresholds.
                    double gap = w.BoundingRect.X - (prev.BoundingRect.X + prev.BoundingRect.Width);
                    double charHeight = Math.Max(12, Math.Max(prev.BoundingRect.Height,
                                                              w.BoundingRect.Height));
                    bool digits = Regex.IsMatch(prev.Text, @"^[0-9OIl/.,\-]+$")
                               && Regex.IsMatch(w.Text, @"^[0-9OIl/.,\-]+$");
                    // With height 20: a gap of 30 exceeds 24 and becomes a tab (a column break); a
                    // gap of 15 exceeds 10 and becomes a space unless both words are numeric; a
                    // gap of 8 joins the words directly.
                    if (gap > charHeight * 1.2) sb.Append('\t');
                    else if (!digits && gap > charHeight * 0.5) sb.Append(' ');
                }
                sb.Append(w.Text);
                prev = w;
            }
            return sb.ToString();
        }

        /// <summary>
        /// PDFの各ページを画像にして文字を読み取る。
        /// progress has the form "3 / 58 ページを読み取り中…"。
        /// </summary>
        public static async Task<List<PdfTextPage>> Read(string path, int first, int last,
                                                         IProgress<string> progress, CancellationToken cancel)
        {
            // 日本語を優先。だめならユーザーの言語。
            var engine = OcrEngine.TryCreateFromLanguage(new Language("ja"))
                         ?? OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null)
                throw new InvalidOperationException(
                    "このPCには文字を読み取るための言語がありません。Windowsの言語機能で日本語の文字認識（OCR）を追加してからお試しください。");

            var pdfBytes = File.ReadAllBytes(path);
            using (var src = new InMemoryRandomAccessStream())
            {
                // DetachStream releases the stream from the writer before the writer is disposed,
                // so disposing it does not close src.
                using (var wr = new DataWriter(src))
                {
                    wr.WriteBytes(pdfBytes);
                    await Wait(wr.StoreAsync());
                    wr.DetachStream();
                }
                // Writing leaves the position at the end; rewinding is needed before the PDF
                // loader reads from the start.
                src.Seek(0);
                var doc = await Wait(PdfDocument.LoadFromStreamAsync(src));

                var pages = new List<PdfTextPage>();
                // The requested range is clamped to the document: first 0 and last 100 on a
                // 58-page PDF become pages 1 to 58; a range entirely outside the document throws.
                int from = Math.Max(1, first);
                int to = Math.Min(last, (int)doc.PageCount);
                if (from > to)
                    throw new InvalidOperationException($"読み取るページ範囲を確認してください。PDFは{doc.PageCount}ページです。");

                for (int p = from; p <= to; p++)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (progress != null) progress.Report($"{p} / {to} ページを読み取り中…");

                    // GetPage is zero-based while p is the one-based number stored in PdfTextPage.
                    using (var page = doc.GetPage((uint)(p - 1)))
                    {
                        // 文字を読みやすい大きさにしてから読む（細かい文字は大きくして精度を上げる）。
                        // 画像が大きすぎると読めないので、縦横ともOCRの上限以内に収める。
                        using (var mem = new InMemoryRandomAccessStream())
                        {
                            double longSide = Math.Max(page.Size.Width, page.Size.Height);
                            // Scale is at most 3 and is otherwise limited so the long side stays
                            // 16 pixels under the OCR limit; a 595×842 page at scale 3 renders as
                            // 1785×2526.
                            double scale = Math.Min(3.0, (OcrEngine.MaxImageDimension - 16) / longSide);
                            var opts = new PdfPageRenderOptions
                            {
                                DestinationWidth = (uint)Math.Max(1, page.Size.Width * scale),
                                DestinationHeight = (uint)Math.Max(1, page.Size.Height * scale)
                            };
                            await WaitAction(page.RenderToStreamAsync(mem, opts));

                            mem.Seek(0);
                            var decoder = await Wait(BitmapDecoder.CreateAsync(mem));
                            var raw = await Wait(decoder.GetSoftwareBitmapAsync(
                                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied));
                            using (var bmp = raw)
                            {
                                var result = await Wait(engine.RecognizeAsync(bmp));

                                // 単語を上から下の順に並べてから行にまとめる
                                var ordered = result.Lines.SelectMany(l => l.Words)
                                                          .OrderBy(w => w.BoundingRect.Y + w.BoundingRect.Height / 2)
                                                          .ToList();
                                var lines = new List<List<OcrWord>>();
                                foreach (var w in ordered)
                                {
                                    double cy = w.BoundingRect.Y + w.BoundingRect.Height / 2;
                                    var cur = lines.LastOrDefault();
                                    // A word joins the last row when its center is within max(6,
                                    // 0.65 × the larger of its height and the row's average
                                    // height) of the row's average center: with average center
                                    // 100, average height 20 and word height 18 the tolerance is
                                    // 13, so a center of 110 joins and 115 starts a new row.
                                    if (cur != null && Math.Abs(cy -
                                            cur.Average(x => x.BoundingRect.Y + x.BoundingRect.Height / 2))
                                        <= Math.Max(6, Math.Max(w.BoundingRect.Height,
                                                                cur.Average(x => x.BoundingRect.Height)) * 0.65))
                                        cur.Add(w);
                                    else
                                        lines.Add(new List<OcrWord> { w });
                                }

                                var sb = new StringBuilder();
                                foreach (var line in lines)
                                    sb.AppendLine(JoinWords(line));

                                pages.Add(new PdfTextPage { Page = p, Text = sb.ToString() });
                            }
                        }
                    }
                }
                return pages;
            }
        }
    }
}
