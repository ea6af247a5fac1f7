/*
 * Builds small PDFs in memory and imports them through the PDF import window. One PDF has the
 * table as Helvetica text; the other holds a single JPEG of the same table. Lines holds three rows
 * of date, content, shop and amount, and Columns gives their x positions. The scanned version
 * draws them at twice those positions on a 1190 by 1684 bitmap. The tests check that reviewed and
 * corrected rows are saved once, that re-imports skip rows already saved, and how a single text
 * line becomes a row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using HouseholdLedger;
using Xunit;

public class PdfImportTests
{
    static readonly string[][] Lines = { new[] { "2024/05/03", "Dinner food", "Midori Super", "1,280" }, new[] { "2024/05/04", "Soap", "Kurashi Drug", "560" }, new[] { "2024/05/06", "Lunch", "Hidamari Cafe", "900" } };
    static readonly int[] Columns = { 40, 170, 330, 490 };

    /// <summary>A one-page A4 PDF written by hand: text in Helvetica, or one JPEG image covering the page.</summary>
    static byte[] Pdf(string contents, byte[] jpeg = null, int width = 0, int height = 0)
    {
        // Each object's number is its position plus one, which the fixed references assume:
        // catalog 1, pages 2, page 3, font 4, content 5, image 6.
        var objects = new List<byte[]>();
        byte[] Text(string s) => Encoding.ASCII.GetBytes(s);
        // LEN in the dictionary is replaced with the byte count of the stream data.
        byte[] Stream(string dict, byte[] data) => Text(dict.Replace("LEN", data.Length.ToString()) + "\nstream\n").Concat(data).Concat(Text("\nendstream")).ToArray();
        objects.Add(Text("<< /Type /Catalog /Pages 2 0 R >>"));
        objects.Add(Text("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"));
        objects.Add(Text("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >>" + (jpeg != null ? " /XObject << /Im1 6 0 R >>" : "") + " >> /Contents 5 0 R >>"));
        objects.Add(Text("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"));
        objects.Add(Stream("<< /Length LEN >>", Text(contents)));
        if (jpeg != null) objects.Add(Stream("<< /Type /XObject /Subtype /Image /Width " + width + " /Height " + height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length LEN >>", jpeg));
        var output = new MemoryStream(); var offsets = new List<long>();
        void Write(byte[] b) => output.Write(b, 0, b.Length);
        Write(Text("%PDF-1.4\n"));
        // Each object's byte offset is recorded before it is written, for the cross-reference
        // table.
        for (int i = 0; i < objects.Count; i++) { offsets.Add(output.Position); Write(Text((i + 1) + " 0 obj\n")); Write(objects[i]); Write(Text("\nendobj\n")); }
        long xref = output.Position;
        // The xref table has a free entry for object 0 and one ten-digit offset line per object.
        // Size counts object 0 too, and startxref gives the byte position where the table starts.
        Write(Text("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("0000000000") + " 00000 n \n")) + "trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n"));
        return output.ToArray();
    }
    /// <summary>
    /// Each cell is its own text object at x = Columns[col] and y = 780 − 40·row; for example, the
    /// second row's shop sits at 330, 740.
    /// </summary>
    static byte[] TextPdf() => Pdf(string.Concat(Lines.SelectMany((line, row) => line.Select((text, col) => "BT /F1 14 Tf " + Columns[col] + " " + (780 - row * 40) + " Td (" + text + ") Tj ET\n"))));
    static byte[] ScannedPdf()
    {
        // The bitmap is twice the page size in points, so the image that fills the page maps 2
        // pixels to each point. Each cell is drawn at double its text x and at 120 + 80·row from
        // the top.
        using var image = new Bitmap(1190, 1684); using (var g = Graphics.FromImage(image)) using (var font = new Font(FontFamily.GenericSansSerif, 28, GraphicsUnit.Pixel))
        { g.Clear(Color.White); for (int row = 0; row < Lines.Length; row++) for (int col = 0; col < 4; col++) g.DrawString(Lines[row][col], font, Brushes.Black, Columns[col] * 2, 120 + row * 80); }
        var jpeg = new MemoryStream(); image.Save(jpeg, ImageFormat.Jpeg);
        // The content stream scales the image to 595 by 842 at the origin, covering the whole
        // page.
        return Pdf("q 595 0 0 842 0 0 cm /Im1 Do Q\n", jpeg.ToArray(), image.Width, image.Height);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ImportsCheckedAndCorrectedRowsOnceFromATextOrScannedPdf(bool scanned)
    {
        // A saved record with the same content and shop as the first line, filed under 食費, is
        // expected to make that line come back with 食費 proposed.
        using var ui = new Ui(s => EntryTests.Seed(s, EntryTests.Sample("Dinner food", "Midori Super", "食費", 1000, "2024-04-01")));
        var file = Path.Combine(ui.Folder, "ledger.pdf"); File.WriteAllBytes(file, scanned ? ScannedPdf() : TextPdf());
        // Import queues a script for the import window. It reads the file, waits until rows appear
        // and the read button is enabled again, then runs the check and registers. It closes the
        // window if registering did not already do so.
        void Import(Action<DataGridView> check) => ui.Answers.Enqueue((Action<Form>)(f =>
        {
            Ui.Type(f, "PDFファイル", file); Ui.Click(f, "読み取る");
            var grid = Ui.All<DataGridView>(f).Single(); Ui.Until(() => grid.Rows.Count > 0 && Ui.Named<Button>(f, "読み取る").Enabled);
            check(grid); Ui.Click(f, "登録する"); if (!f.IsDisposed) f.Close();
        }));
        Import(grid =>
        {
            // Dates are compared as yyyy-MM-dd and amounts without separators. Row 2 is corrected
            // to 消耗品 and 580, and row 3 is unchecked, so two rows are saved.
            Assert.Equal(new[] { "2024-05-03|1280|食費", "2024-05-04|560|", "2024-05-06|900|" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["date"].Value + "|" + r.Cells["amount"].Value.ToString().Replace(",", "") + "|" + r.Cells["category"].Value));
            grid.Rows[1].Cells["category"].Value = "消耗品"; grid.Rows[1].Cells["amount"].Value = "580"; grid.Rows[2].Cells["include"].Value = false;
        });
        ui.Click("過去のPDFを取り込む");
        var imported = ui.Store.Data.Expenses.Where(e => e.ImportKey != null).OrderBy(e => e.Date).ToList();
        Assert.Equal(new[] { "2024-05-03:1280:食費", "2024-05-04:580:消耗品" }, imported.Select(e => e.Date + ":" + e.Amount + ":" + e.Category));
        // Normalize is expected to drop the space and lower-case the shop name.
        Assert.Equal("midorisuper", HistoryMatcher.Normalize(imported[0].Merchant));
        Import(grid => { grid.Rows[2].Cells["category"].Value = "外食"; });
        ui.Click("過去のPDFを取り込む");
        // On the second import, the first two rows are skipped as already saved and row 3, now
        // given a use, is added: 1 seed + 2 + 1 = 4.
        Assert.Equal(4, ui.Store.Data.Expenses.Count); Assert.Contains("登録済みの2件は追加しませんでした", ui.Last);
        Import(grid => { }); ui.Click("過去のPDFを取り込む");
        // A third import finds every row already saved and registers 0.
        Assert.Equal(4, ui.Store.Data.Expenses.Count); Assert.Contains("0件を登録しました", ui.Last);
    }

    [Fact]
    public void LinesBecomeRowsOnlyWithADateAndAnAmount()
    {
        var data = new LedgerData();
        // Tabs split the fields, and the 年月日 date is turned into yyyy-MM-dd. Fields between
        // content and amount are joined with a space as the shop. ¥ and 円 are dropped from the
        // amount while its comma stays.
        var row = PdfImportWindow.Row(data, "f", 2, 7, "2024年5月3日 夕食\tみどりスーパー\t駅前店\t¥1,280円");
        Assert.Equal("2024-05-03", row.Date); Assert.Equal("夕食", row.Content); Assert.Equal("みどりスーパー 駅前店", row.Merchant); Assert.Equal("1,280", row.Amount);
        // With no use chosen, the row carries a warning, and the payment is 現金.
        Assert.Equal("現金", row.Payment); Assert.Equal("使い道を選んでください", row.Warning);
        // Key is expected to repeat for the same arguments and to change when the last number goes
        // from 7 to 8.
        Assert.Equal(row.Key, PdfImportWindow.Row(data, "f", 2, 7, row.Raw).Key);
        Assert.NotEqual(row.Key, PdfImportWindow.Row(data, "f", 2, 8, row.Raw).Key);
        // A line with no date, with no amount, or with month 13 gives null.
        Assert.Null(PdfImportWindow.Row(data, "f", 1, 0, "合計\t12,000"));
        Assert.Null(PdfImportWindow.Row(data, "f", 1, 0, "2024/05/03\t夕食"));
        Assert.Null(PdfImportWindow.Row(data, "f", 1, 0, "2024/13/03\t夕食\t500"));
        // Full-width digits are accepted, but a date without a year is not.
        Assert.Equal(new DateTime(2024, 5, 3), PdfImportWindow.ParseDate("２０２４/5/3"));
        Assert.Null(PdfImportWindow.ParseDate("5/3"));
    }
}
