/*
 * Streams an offered update package over HTTPS into a uniquely named partial file beside the
 * destination, then renames it into place only after its size and SHA-256 hash match the offer.
 * Progress runs from 0 to 70 while downloading and reaches 75 after verification. Any failure or
 * cancellation removes the partial file. UpdateJob and UpdateResult only hold settable values.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace HouseholdLedger {
    public static class ReleaseDownload {
        public static async Task Fetch(HttpClient http, ProductOffer offer,
            string destination, CancellationToken cancel, Action<int, string> progress) {
            ReleaseProtocol.Identity(offer.ProductId, offer.Edition, offer.Version);
            // The offer is checked before any disk or network work, and its size must be from 1 to
            // 31457280 bytes.
            if (!ReleaseProtocol.ValidHttps(offer.Url) || offer.Bytes <= 0 ||
                offer.Bytes > 31457280 || string.IsNullOrWhiteSpace(offer.Sha256))
                throw new InvalidDataException("更新ファイルの案内が不正です。");
            // The random suffix and FileMode.CreateNew keep two downloads from sharing or
            // overwriting one partial file.
            string temporary = destination + ".part-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
            cancel.ThrowIfCancellationRequested();
            try {
                // With ResponseHeadersRead the call returns once headers arrive, so the body is
                // streamed rather than buffered.
                using (HttpResponseMessage response = await http.GetAsync(offer.Url,
                    HttpCompletionOption.ResponseHeadersRead, cancel)) {
                    response.EnsureSuccessStatusCode();
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(temporary, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None)) {
                        byte[] buffer = new byte[65536];
                        long read = 0;
                        while (true) {
                            int count = await input.ReadAsync(buffer, 0, buffer.Length, cancel);
                            if (count <= 0) break;
                            cancel.ThrowIfCancellationRequested();
                            read += count;
                            // The running total stops an oversized body as soon as it passes the
                            // offered size.
                            if (read > offer.Bytes)
                                throw new InvalidDataException("案内より大きい更新ファイルです。");
                            await output.WriteAsync(buffer, 0, count, cancel);
                            // Scales to 0..70; for example, 15728640 of 31457280 bytes reports 35.
                            progress((int)(read * 70 / offer.Bytes), "取得中 " +
                                read.ToString("#,0") + " / " + offer.Bytes.ToString("#,0") + " バイト");
                        }
                        // Flush(true) writes the data to disk before the file is hashed and moved.
                        output.Flush(true);
                        if (read != offer.Bytes)
                            throw new InvalidDataException("取得した容量が案内と一致しません。");
                    }
                }
                cancel.ThrowIfCancellationRequested();
                if (!ReleaseProtocol.FileHash(temporary).Equals(offer.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("更新ファイルの照合値が一致しません。");
                File.Move(temporary, destination);
                progress(75, "容量と照合値が一致しました");
            } finally {
                // After a successful Move the partial path is gone, so this removes only leftovers
                // from a failure or cancellation.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Settable update-job values with no logic of their own.
    /// </summary>
    public sealed class UpdateJob {
        public string Root { get; set; }
        public string Stage { get; set; }
        public string Previous { get; set; }
        public string JobFolder { get; set; }
        public string DataFolder { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Token { get; set; }
        public string Phase { get; set; }
        public int ParentPid { get; set; }
        public int RunnerPid { get; set; }
        public int NewPid { get; set; }
        public string NewStarted { get; set; }
    }
    public sealed class UpdateResult {
        public bool Success { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Result { get; set; }
        public string Error { get; set; }
    }
}
