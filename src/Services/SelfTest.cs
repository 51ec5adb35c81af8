/*
 * Runs an end-to-end self-check of the application against its live data layer. It creates
 * categories, products, parties, warehouses, documents and cash movements through the repositories
 * and services, then compares stock, balances, totals, reports, generated UBL, date helpers and
 * settings with hand-computed figures. Run drives the whole sequence and hands its own Check
 * delegate to ReportChecks and then PosChecks, so all scenarios share one log and stop at the
 * first failure. The steps depend on order, because each builds on records and balances left by
 * earlier ones. The outcome is written to selftest.log next to the executable and returned as 0 or
 * 1.
 */
using System.IO;
using BelvoRo.Data;
using BelvoRo.UI;
using BelvoRo.Views;
using Dapper;

namespace BelvoRo.Services;

/// <summary>
/// Holds no state of its own; all state lives in the database, AppSettings and UserPrefs that the
/// scenarios touch.
/// </summary>
public static class SelfTest
{
    /// <summary>Tüm senaryoları denetler; sonucu selftest.log dosyasına yazar.</summary>
    public static int Run()
    {
        // Log lines build up in memory and reach disk only in the finally block, so a crash
        // partway through still keeps the lines written so far.
        var log = new StringWriter();
        // Writes an OK or FAIL line and throws on failure, which turns the first false condition
        // into the exception caught below, so no later scenario runs on top of a broken state.
        void Check(string name, bool ok) { log.WriteLine((ok ? "OK  " : "FAIL") + " " + name); if (!ok) throw new Exception("Başarısız: " + name); }
        try
        {
            // Seller settings are written to the shared settings store before any document is
            // created in this run.
            AppSettings.CompanyTitle = "Deneme Ticaret Ltd. Şti.";
            AppSettings.CompanyTaxNo = "1234567890";
            AppSettings.CompanyTaxOffice = "Kadıköy";

            var cat = new Category { Name = "İçecek" };
            // Saving assigns cat.Id, which the products below reference.
            Repo.Save(cat);
            var water = new Product { Name = "Su 0,5 L", Code = "SU05", CategoryId = cat.Id, UnitId = 1, VatRate = 10, PurchasePrice = 4, SalePrice = 10 };
            // Two barcodes are stored for one product, and the check looks up the second one to
            // show that lookup is not limited to the first. Both start with 869 and no Origin is
            // given, so the stored origin must come out as TR.
            Repo.Save(water, new[] { "8690000000011", "8690000000028" }, Array.Empty<byte[]>());
            Check("çoklu barkod", Repo.ProductByBarcode("8690000000028")?.Id == water.Id);
            Check("menşei varsayılanı TR kaydedilir", Repo.Product(water.Id)?.Origin == "TR");
            // ResolveOrigin returns TR when no origin is chosen (null or empty) and any barcode
            // starts with 869; the second case shows that a non-869 barcode listed first does not
            // prevent the match.
            Check("869 barkod → TR", Product.ResolveOrigin(null, new[] { "8691234567890" }) == "TR"
                && Product.ResolveOrigin("", new[] { "2000000000015", "8690000000035" }) == "TR");
            // Without an 869 barcode and without a chosen origin, the result stays null or empty
            // instead of a guessed country.
            Check("869 olmayan barkod menşei boş kalır", string.IsNullOrEmpty(Product.ResolveOrigin(null, new[] { "4006381333931" })));
            // An explicit choice wins over an 869 barcode and is upper-cased, so lowercase input
            // is accepted.
            Check("seçilen menşei korunur", Product.ResolveOrigin("cn", new[] { "8690000000042" }) == "CN");
            var import = new Product { Name = "İthal Ürün", CategoryId = cat.Id, UnitId = 1, Origin = "DE" };
            Repo.Save(import, new[] { "4006381333931" }, Array.Empty<byte[]>());   // seçilen menşei DE
            var domestic = new Product { Name = "Yerli Ürün", CategoryId = cat.Id, UnitId = 1, Origin = null };
            Repo.Save(domestic, new[] { "8690000000059" }, Array.Empty<byte[]>()); // 869 → TR
            // Reading both products back shows the resolution also happens on save: the chosen DE
            // survives a non-869 barcode, and the null origin becomes TR from its 869 barcode.
            Check("menşei kaydı (DE / 869→TR)", Repo.Product(import.Id)?.Origin == "DE" && Repo.Product(domestic.Id)?.Origin == "TR");
            // The product list filtered by name text must carry Origin too.
            Check("stok listesinde menşei", Repo.Products("İthal").Any(x => x.Origin == "DE"));

            // Migration: Origin kolonu eski bir veritabanına eklenir (TR varsayılanı), tekrarlanınca bozulmaz
            {
                // The migration uses a separate throwaway file so the real database is not
                // touched; a leftover from an earlier run is deleted first.
                string oldPath = Path.Combine(AppContext.BaseDirectory, "selftest-old.db");
                if (File.Exists(oldPath)) File.Delete(oldPath);
                // Pooling=False keeps the connection out of the pool after disposal, so the file
                // can be deleted at the end.
                using (var cn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={oldPath};Pooling=False"))
                {
                    cn.Open();
                    // Builds a minimal legacy Products table without an Origin column and with one
                    // existing row, so the migration has to add the column and fill that row.
                    cn.Execute("CREATE TABLE Products (Id INTEGER PRIMARY KEY, Code TEXT, Name TEXT NOT NULL); INSERT INTO Products(Name) VALUES ('Eski');");
                    bool before = Db.HasColumn(cn, "Products", "Origin");
                    // Migrate runs twice on purpose: the second call finds the column already
                    // present and must neither fail nor change data.
                    Db.Migrate(cn);
                    Db.Migrate(cn);
                    bool after = Db.HasColumn(cn, "Products", "Origin");
                    // The pre-existing row must receive TR, which means the column is added with
                    // that default rather than NULL.
                    var oldOrigin = cn.ExecuteScalar<string>("SELECT Origin FROM Products LIMIT 1");
                    Check("migration Origin kolonunu ekler", !before && after && oldOrigin == "TR");
                }
                // Releases any pooled handle, and the delete is wrapped in try/catch so a locked
                // file does not fail the run.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                try { File.Delete(oldPath); } catch { }
            }

            // This customer's balance is followed through the invoice, collection and statement
            // checks: 125.40 after the invoice, 25.40 after a 100 collection.
            var party = new Party { Title = "Örnek Müşteri A.Ş.", TaxNo = "9876543210", Kind = PartyKind.Musteri, City = "İstanbul" };
            Repo.Save(party);
            Repo.Save(new Party { Title = "Tedarikçi Ltd.", Kind = PartyKind.Tedarikci });

            // Açılış fişi → stok 100
            DocumentService.Save(DocumentService.New(DocType.AcilisFisi), new List<DocumentLine>
            {
                new() { ProductId = water.Id, Quantity = 100, UnitId = 1, UnitPrice = 4 }
            });
            // The opening slip alone must raise stock from zero to 100.
            Check("açılış fişi stoğu", Repo.StockOf(water.Id) == 100);

            // Satış faturası 12 adet, %5 iskonto → stok 88, toplam 125,40
            var inv = DocumentService.New(DocType.SatisFatura);
            // Setting PartyId before Save links the invoice to the customer, so its total lands on
            // the customer balance.
            inv.PartyId = party.Id;
            DocumentService.Save(inv, new List<DocumentLine>
            {
                new() { ProductId = water.Id, Description = "Su 0,5 L", Quantity = 12, UnitId = 1, UnitPrice = 10, VatRate = 10, DiscountRate = 5 }
            });
            // Stock falls 100 − 12 = 88.
            Check("satış faturası stoğu düşer", Repo.StockOf(water.Id) == 88);
            // Worked total: 12 × 10 = 120, less 5 % discount = 114, plus 10 % VAT of 11.40 =
            // 125.40. Save must have filled GrandTotal on the same inv object passed in.
            Check("fatura toplamı", inv.GrandTotal == 125.40m);
            // Save also assigns the number; for a sales invoice it must start with MKA and be
            // exactly 16 characters long.
            Check("e-Arşiv numarası", inv.No.StartsWith("MKA") && inv.No.Length == 16);
            // The full 125.40 is owed because no payment exists yet.
            Check("cari bakiye", Repo.Party(party.Id).Balance == 125.40m);

            // Transfer fişi 8 adet ana → şube
            var shop = new Warehouse { Name = "Şube" };
            // The new warehouse gets its id on save and becomes the transfer target.
            Repo.Save(shop);
            var tr = DocumentService.New(DocType.TransferFisi);
            // No source warehouse is set on the slip; the check below shows the goods leave
            // warehouse 1.
            tr.TargetWarehouseId = shop.Id;
            DocumentService.Save(tr, new List<DocumentLine> { new() { ProductId = water.Id, Quantity = 8, UnitId = 1 } });
            // The 88 units in warehouse 1 minus the 8 moved give 80 there and 8 in the branch.
            Check("transfer", Repo.StockOf(water.Id, 1) == 80 && Repo.StockOf(water.Id, shop.Id) == 8);

            // Sayım fişi: gerçek 75, defter 80 → stok 75
            const int snapshot = 80;
            // SystemQty holds the book figure at counting time. Counting 75 against 80 must leave
            // warehouse 1 at 75, a shortage of 5.
            DocumentService.Save(DocumentService.New(DocType.SayimFisi), new List<DocumentLine>
            {
                new() { ProductId = water.Id, Quantity = 75, SystemQty = snapshot, UnitId = 1 }
            });
            Check("sayım farkı", Repo.StockOf(water.Id, 1) == 75);

            // Tahsilat 100, cari bakiye 25,40
            Repo.Save(new CashMove { Kind = CashMoveKind.Tahsilat, AccountId = 1, PartyId = party.Id, Amount = 100 });
            // 125.40 − 100 = 25.40.
            Check("tahsilat cari", Repo.Party(party.Id).Balance == 25.40m);
            // Virman 40 TL kasadan banka hesabına, gider 10 TL
            var bank = new CashAccount { Type = CashAccountType.Banka, Name = "Ziraat", Iban = "TR330006100519786457841326" };
            // The bank account receives its id here; its IBAN string is the one validated a few
            // lines below.
            Repo.Save(bank);
            // The transfer moves 40 out of account 1 into the bank account.
            Repo.Save(new CashMove { Kind = CashMoveKind.Virman, AccountId = 1, TargetAccountId = bank.Id, Amount = 40 });
            // The expense is also paid from account 1.
            Repo.Save(new Expense { CategoryId = 2, AccountId = 1, Amount = 10, Description = "Kira payı" });
            var accs = Repo.CashAccounts();
            // Account 1: +100 collection − 40 transfer − 10 expense = 50. The bank account holds
            // the 40 it received.
            Check("kasa bakiyesi", accs.First(a => a.Id == 1).Balance == 50 && accs.First(a => a.Id == bank.Id).Balance == 40);
            Check("IBAN doğrulama", Editors.IbanValid("TR330006100519786457841326"));

            // Ekstre bakiyesi = cari bakiyesi
            var statement = Repo.Statement(party.Id);
            // The last statement row must carry a running Balance equal to the party balance of
            // 25.40.
            Check("ekstre", statement.Last().Balance == 25.40m);

            // Kasa defteri: son yürüyen bakiye 50
            Check("kasa defteri", Repo.CashMoves(1, DateTime.Today.AddDays(-1), DateTime.Today).Last().RunningBalance == 50);

            // UBL üret + XSLT dönüşümü
            string ubl = EInvoiceService.BuildUbl(inv.Id);
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "selftest-ubl.xml"), ubl);
            // The water product's TR origin must appear as an OriginCountry element with code TR
            // and name Türkiye, and the index comparison enforces its position after
            // SellersItemIdentification.
            Check("UBL menşei (OriginCountry)", ubl.Contains("<cac:OriginCountry>") && ubl.Contains("<cbc:IdentificationCode>TR</cbc:IdentificationCode>")
                && ubl.Contains("<cbc:Name>Türkiye</cbc:Name>")
                // sıra önemli: SellersItemIdentification → OriginCountry
                && ubl.IndexOf("<cac:OriginCountry>") > ubl.IndexOf("<cac:SellersItemIdentification>"));
            // UBL amounts use a dot decimal separator with the TRY currency attribute, and the
            // line unit must be emitted as C62.
            Check("UBL üretildi", ubl.Contains("<cbc:PayableAmount currencyID=\"TRY\">125.40</cbc:PayableAmount>")
                && ubl.Contains("unitCode=\"C62\""));
            // The HTML preview comes from an XSLT transform and uses Turkish formatting, so the
            // same total must appear with a decimal comma.
            string html = EInvoiceService.PreviewHtml(inv.Id);
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "selftest.html"), html);
            Check("XSLT dönüşümü", html.Contains("Örnek Müşteri") && html.Contains("125,40"));
            // The lira part is written as words joined without spaces, followed by TL, then the
            // kuruş part and Kr.
            Check("tutar yazıyla", UblBuilder.AmountInWords(1125.40m, "TRY") == "BinYüzYirmiBeş TL Kırk Kr");

            // Gösterge paneli — bugünün verisi; geçmiş aralık boş kalmalı
            var today = DateTime.Today;
            // Today holds one sales document (the 125.40 invoice) and the 10 expense. The opening,
            // transfer and count slips must not count as documents, sales or purchases, and a
            // single-day range yields one daily bucket.
            var dash = Repo.Dashboard(today, today);
            Check("dashboard (bugün)", dash.Sales == 125.40m && dash.Purchases == 0 && dash.Expenses == 10m
                && dash.DocCount == 1 && dash.Series.Count == 1 && dash.Series[0].Sales == 125.40m
                && dash.Bucket == Repo.ChartBucket.Gunluk);
            // Ten past days produce ten empty daily buckets, so the series is filled even where
            // there is no data.
            var dashPast = Repo.Dashboard(today.AddDays(-10), today.AddDays(-1));
            Check("dashboard (geçmiş aralık boş)", dashPast.Sales == 0 && dashPast.Expenses == 0 && dashPast.DocCount == 0
                && dashPast.Series.Count == 10);
            // 1 yıllık aralık → aylık dilim; işlem ayına denk gelen tek dilimde tutulmalı
            var dashYear = Repo.Dashboard(today.AddYears(-1).AddDays(1), today);
            Check("dashboard (1 yıl, aylık dilim)", dashYear.Sales == 125.40m && dashYear.Bucket == Repo.ChartBucket.Aylik
                && dashYear.Series.Sum(x => x.Sales) == 125.40m &&
                   (dashYear.Series.Count == 12 || dashYear.Series.Count == 13));
            // 3 aylık aralık → haftalık dilim; seri bugünle biter, başı aralık başıyla bitişir
            var dash3 = Repo.Dashboard(today.AddMonths(-3).AddDays(1), today);
            Check("dashboard (3 ay, haftalık dilim)", dash3.Bucket == Repo.ChartBucket.Haftalik
                && dash3.Series.Sum(x => x.Sales) == 125.40m
                && dash3.Series.First().From == dash3.From && dash3.Series.Last().To == today);
            // Ters aralık güvenli döner
            Check("dashboard ters aralık", Repo.Dashboard(today, today.AddDays(-5)).Sales == 125.40m);

            // Varsayılan banka "B001" tekrar başlatmada çoğaltılmaz
            long B001()
            {
                // Counts the default bank account by code, type, name and currency over a new
                // connection.
                using var cn = Db.Open();
                return cn.ExecuteScalar<long>("SELECT COUNT(*) FROM CashAccounts WHERE Code='B001' AND Type=1 AND Name='Banka' AND Currency='TRY'");
            }
            Check("B001 banka hesabı eklendi", B001() == 1);
            // Two Initialize calls in a row must still leave exactly one such row, so the seed
            // does not duplicate it.
            Db.Initialize(); Db.Initialize();
            Check("B001 tekrar eklenmez", B001() == 1);

            // Kolay tarih — sabit bir güne göre hazır aralıklar
            var t0 = new DateTime(2026, 11, 4);   // Çarşamba
            // Resolves a preset against t0 and compares both ends. On a mismatch it logs the
            // actual and expected ranges, which then appear just above the FAIL line.
            bool Range(KolayTarihPreset p, string from, string to)
            {
                var (a, b) = KolayTarih.Resolve(p, t0);
                bool ok = a == DateTime.Parse(from) && b == DateTime.Parse(to);
                if (!ok) log.WriteLine($"     {p}: {a:yyyy-MM-dd}..{b:yyyy-MM-dd} (beklenen {from}..{to})");
                return ok;
            }
            Check("KolayTarih Bugün", Range(KolayTarihPreset.Bugun, "2026-11-04", "2026-11-04"));
            Check("KolayTarih Dün", Range(KolayTarihPreset.Dun, "2026-11-03", "2026-11-03"));
            // Weeks run Monday to Sunday, so the Wednesday reference falls in the week that
            // started two days earlier.
            Check("KolayTarih Bu hafta (Pzt)", Range(KolayTarihPreset.BuHafta, "2026-11-02", "2026-11-08"));
            Check("KolayTarih Geçen hafta", Range(KolayTarihPreset.GecenHafta, "2026-10-26", "2026-11-01"));
            Check("KolayTarih Bu ay", Range(KolayTarihPreset.BuAy, "2026-11-01", "2026-11-30"));
            Check("KolayTarih Geçen ay", Range(KolayTarihPreset.GecenAy, "2026-10-01", "2026-10-31"));
            // The Son N ay and Son 1 yıl presets end on the reference day and start on the day
            // after the same calendar day N months or one year back.
            Check("KolayTarih Son 1 ay", Range(KolayTarihPreset.Son1Ay, "2026-10-05", "2026-11-04"));
            Check("KolayTarih Son 3 ay", Range(KolayTarihPreset.Son3Ay, "2026-08-05", "2026-11-04"));
            Check("KolayTarih Son 6 ay", Range(KolayTarihPreset.Son6Ay, "2026-05-05", "2026-11-04"));
            Check("KolayTarih Bu yıl", Range(KolayTarihPreset.BuYil, "2026-01-01", "2026-12-31"));
            Check("KolayTarih Son 1 yıl", Range(KolayTarihPreset.Son1Yil, "2025-11-05", "2026-11-04"));
            // On a Sunday the week still starts on the previous Monday, and the next Monday starts
            // a new week.
            Check("KolayTarih Pazar günü hafta", KolayTarih.Resolve(KolayTarihPreset.BuHafta, new DateTime(2026, 11, 8)).From == new DateTime(2026, 11, 2)
                && KolayTarih.Resolve(KolayTarihPreset.BuHafta, new DateTime(2026, 11, 9)).From == new DateTime(2026, 11, 9));
            // In January the previous month wraps to December of the previous year.
            Check("KolayTarih Ocak'ta geçen ay", KolayTarih.Resolve(KolayTarihPreset.GecenAy, new DateTime(2027, 1, 15)) == (new DateTime(2026, 12, 1), new DateTime(2026, 12, 31)));
            // Within one year the start omits the year and the two ends are joined by an en dash;
            // a single-day range prints one date.
            Check("KolayTarih metin", KolayTarih.FormatRange(new DateTime(2026, 11, 2), new DateTime(2026, 11, 8)) == "02.11 – 08.11.2026"
                && KolayTarih.FormatRange(t0, t0) == "04.11.2026");
            // Before 10:00 the dashboard defaults to yesterday, and from 10:00 on to today.
            Check("Panel varsayılanı (10:00 öncesi Dün)", DashboardView.DefaultPreset(t0.AddHours(9)) == KolayTarihPreset.Dun
                && DashboardView.DefaultPreset(t0.AddHours(10)) == KolayTarihPreset.Bugun);
            // Elle aralık: tercih "Ozel|başlangıç|bitiş" olarak gider ve şerit geri kurulabilir olur
            var kt = new KolayTarih(KolayTarihPreset.BuAy);
            // Counts RangeChanged events to show that the SetCustom call below fires exactly one.
            int raised = 0;
            kt.RangeChanged += (s, e) => raised++;
            kt.SetCustom(new DateTime(2026, 10, 31), new DateTime(2026, 10, 1), true);   // ters sıra düzeltilir
            // A custom range is stored as Ozel followed by both ISO dates, separated by pipes, in
            // corrected order.
            var pref = kt.ToPref();
            var kt2 = new KolayTarih(KolayTarihPreset.BuAy);
            // FromPref on a new instance restores the preset and both dates, also accepts a bare
            // preset name, and returns false on malformed text while leaving the current preset
            // unchanged.
            Check("KolayTarih özel aralık + tercih", raised == 1 && pref == "Ozel|2026-10-01|2026-10-31"
                && kt2.FromPref(pref) && kt2.Preset == KolayTarihPreset.Ozel && kt2.From == new DateTime(2026, 10, 1) && kt2.To == new DateTime(2026, 10, 31)
                && kt2.FromPref("Son3Ay") && kt2.Preset == KolayTarihPreset.Son3Ay
                && !kt2.FromPref("bozuk|x") && kt2.Preset == KolayTarihPreset.Son3Ay);

            // --- Kullanıcı tercihleri — gerçek dosya bozulmasın diye geçici yol ---
            string prefsPath = Path.Combine(AppContext.BaseDirectory, "selftest-prefs.json");
            // The current path is kept so the finally block can restore it even when a check
            // throws.
            string? prevPath = UserPrefs.FilePath;
            try
            {
                UserPrefs.FilePath = prefsPath;
                // A deliberately unparseable JSON file checks that Reload tolerates a corrupt
                // file.
                File.WriteAllText(prefsPath, "{ bozuk json");
                UserPrefs.Reload();                                   // çözümlenemeyen dosya → tercih yok
                // Get returns null for a missing key, and GetBool returns the supplied default.
                bool fresh = UserPrefs.Get("x") == null && UserPrefs.GetBool("g", true);
                UserPrefs.Set("x", "1"); UserPrefs.SetBool("g", false);   // dosya baştan oluşturulur
                // Reloading after the writes shows the values reached the file and not only
                // memory.
                UserPrefs.Reload();
                Check("UserPrefs (bozuk dosya + kayıt)", fresh && UserPrefs.Get("x") == "1" && !UserPrefs.GetBool("g", true));
            }
            finally
            {
                // Restoring the path and reloading bring back the real preferences before the
                // temporary file is removed.
                UserPrefs.FilePath = prevPath;
                UserPrefs.Reload();
                try { File.Delete(prefsPath); } catch { }
            }

            // --- Lisans ---
            Check("lisans anahtarı normalize", LicenseKey.Normalize("  mk-abcd-ef23-4567-wxyz \t") == "MK-ABCD-EF23-4567-WXYZ"
                && LicenseKey.Normalize(null) == "" && LicenseKey.Normalize("mk-iiii-2222-3333-4444") == "MK-IIII-2222-3333-4444");
            Check("lisans anahtarı biçimi", LicenseKey.IsValid(" mk-abcd-ef23-4567-wxyz ")
                && !LicenseKey.IsValid("MK-ABCD-EF23-4567") && !LicenseKey.IsValid("XX-ABCD-EF23-4567-WXYZ")
                && !LicenseKey.IsValid("MK-ABCD-EF23-4567-WXYZ-1") && !LicenseKey.IsValid("MK-AB_D-EF23-4567-WXYZ")
                && !LicenseKey.IsValid(""));
            // Each status code maps to Turkish text, with Bilinmiyor for unknown codes. For limit,
            // the two counts are appended in parentheses only when given, and the LicenseInfo case
            // shows the order is users online over maximum users. Company falls back to the second
            // argument when the later fields are empty.
            Check("lisans durum metinleri", LicenseInfo.StatusTextOf("active") == "Lisanslı"
                && LicenseInfo.StatusTextOf("pending") == "Lisans bekleniyor" && LicenseInfo.StatusTextOf("expired") == "Süresi doldu"
                && LicenseInfo.StatusTextOf("revoked") == "İptal edildi"
                && LicenseInfo.StatusTextOf("limit", 3, 2) == "Kullanıcı limiti dolu (3/2)"
                && LicenseInfo.StatusTextOf("limit") == "Kullanıcı limiti dolu"
                && LicenseInfo.StatusTextOf("x") == "Bilinmiyor"
                && new LicenseInfo("limit", "A", null, null, MaxUsers: 1, UsersOnline: 2, CustomerTitle: "Firma").StatusText == "Kullanıcı limiti dolu (2/1)"
                && new LicenseInfo("active", "Lisanslı Kişi", "", "").Company == "Lisanslı Kişi");

            // --- Raporlar ---
            ReportChecks(Check);

            // --- Perakende/POS ---
            PosChecks(Check);

            // Reached only when every check in Run, ReportChecks and PosChecks has passed.
            log.WriteLine("TÜM TESTLER GEÇTİ");
            return 0;
        }
        catch (Exception ex)
        {
            // The full exception, including the failing check's name, goes into the log.
            log.WriteLine(ex.ToString());
            return 1;
        }
        finally
        {
            // Writes the log in every outcome and overwrites any earlier selftest.log.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "selftest.log"), log.ToString());
        }
    }

    /// <summary>Perakende/POS senaryoları: kasiyer/cihaz/anahtar/PIN, Perakende Müşteri,
    /// perakende satış fişi (tür 20) zinciri, konsol raporları, panel, tekrar başlatma, INI ve veritabanı yolu.</summary>
    private static void PosChecks(Action<string, bool> Check)
    {
        // Counts matching rows in sqlite_master, where SQLite lists its tables.
        static bool TableExists(Microsoft.Data.Sqlite.SqliteConnection cn, string t) =>
            cn.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@t", new { t }) == 1;

        // The schema checks share one connection: the POS tables, the added columns on Documents
        // and Products, and the unique ExternalId index must all exist after initialization.
        using (var cn = Db.Open())
        {
            Check("POS tabloları (Cashiers, Devices, PosShifts)",
                TableExists(cn, "Cashiers") && TableExists(cn, "Devices") && TableExists(cn, "PosShifts"));
            Check("POS kolonları (Documents.Pos*/ExternalId, Products.PosQuick)",
                new[] { "PosDeviceId", "PosCashierId", "PosShiftId2", "ExternalId" }.All(c => Db.HasColumn(cn, "Documents", c))
                && Db.HasColumn(cn, "Products", "PosQuick"));
            Check("UX_Documents_ExternalId indeksi", cn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND name='UX_Documents_ExternalId'") == 1);
            Db.Initialize();   // seed tabloları zaten varken tekrar — hata vermemeli
            // Repeating Initialize must still leave a single walk-in customer row.
            Check("Perakende Müşteri seed (tek kayıt)", cn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM Parties WHERE Code='PERAKENDE'") == 1);
        }
        // The walk-in party id is read from a setting; a POS sale saved without a PartyId must
        // fall back to it.
        long? walkIn = DocumentService.WalkInPartyId();
        Check("Pos.WalkInPartyId ayarı", walkIn.HasValue && Repo.Party(walkIn.Value)?.Title == "Perakende Müşteri");
        // By default zero-price sales are disallowed and need approval, and unpriced products do
        // not force a price. Both the typed AppSettings and the raw setting rows are compared.
        Check("POS politika ayarları varsayılanları", !AppSettings.PosAllowZeroPriceSale && AppSettings.PosRequireApprovalForZeroPrice
            && !AppSettings.PosRequirePriceForUnpricedProducts
            && Repo.GetSetting("Pos.AllowZeroPriceSale") == "0" && Repo.GetSetting("Pos.RequireApprovalForZeroPrice") == "1"
            && Repo.GetSetting("Pos.RequirePriceForUnpricedProducts") == "0");

        // PIN özeti: SHA-256(salt + ":" + PIN), büyük harfli onaltılık; salt 32 karakter
        var (hash, salt) = PosRepo.HashPin("1234");
        // Recomputes the expected hash independently from the returned salt, so the format itself
        // is verified.
        var hExpect = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(salt + ":1234")));
        Check("PIN özeti biçimi", salt.Length == 32 && hash.Length == 64 && hash == hExpect && hash == hash.ToUpperInvariant()
            && salt == salt.ToUpperInvariant());
        // A fixed salt and PIN give a reproducible value, so PinHashOf depends only on its inputs.
        Check("PIN özeti bilinen değer", PosRepo.PinHashOf("00112233445566778899AABBCCDDEEFF", "0000")
            == Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("00112233445566778899AABBCCDDEEFF:0000"))));
        // Valid PINs are 4 to 8 digits; shorter, longer, non-digit and null input are rejected.
        Check("PIN kuralı (4–8 rakam)", PosRepo.IsValidPin("1234") && PosRepo.IsValidPin("12345678")
            && !PosRepo.IsValidPin("123") && !PosRepo.IsValidPin("123456789") && !PosRepo.IsValidPin("12a4") && !PosRepo.IsValidPin(null));

        // Kasiyer: oluşturma → özetli kayıt → yeniden açıp PIN doğrula; düzenlemede PIN yoksa korunur
        var cashier = new Cashier { Name = "Test Kasiyer", Role = "Yönetici", NewPin = "4321", CanApplyDiscount = true, MaxDiscountPercent = 15 };
        // Save turns NewPin into a stored hash, which VerifyPin tests against the right PIN and a
        // wrong one after reloading.
        PosRepo.Save(cashier);
        var reloaded = PosRepo.Cashier(cashier.Id);
        // WarehouseId stays null when none is chosen, and the role and discount limit round-trip.
        Check("kasiyer kaydı + PIN doğrulama", reloaded!.HasPin && PosRepo.VerifyPin(reloaded, "4321") && !PosRepo.VerifyPin(reloaded, "1234")
            && reloaded.WarehouseId is null && reloaded.Role == "Yönetici" && reloaded.MaxDiscountPercent == 15);
        // The hash is captured to show that saving an edit without NewPin leaves it untouched.
        string? hBefore = reloaded.PinHash;
        reloaded.Name = "Test Kasiyer 2";
        PosRepo.Save(reloaded);
        Check("PIN boşsa korunur", PosRepo.Cashier(cashier.Id)!.PinHash == hBefore);
        bool requireFirstSet = false;
        // A new cashier without a PIN must make Save throw InvalidOperationException; any other
        // exception type escapes and fails the run.
        try { PosRepo.Save(new Cashier { Name = "PIN'siz" }); } catch (InvalidOperationException) { requireFirstSet = true; }
        Check("yeni kasiyerde PIN zorunlu", requireFirstSet);

        // Cihaz: erişim anahtarı üretilip yenilenir
        var device = new Device { Name = "Test Kasa", ReceiptPrefix = "tst", WarehouseId = 1 };
        PosRepo.Save(device);
        // The generated key must be the device id, a dot and eight upper-case hex digits.
        bool keyOk = System.Text.RegularExpressions.Regex.IsMatch(device.DeviceKey ?? "", $@"^{device.Id}\.[0-9A-F]{{8}}$");
        // RegenerateKey stores and returns a different key, and the receipt prefix entered as tst
        // must be saved upper-case.
        string newKey = PosRepo.RegenerateKey(device.Id);
        Check("cihaz anahtarı + yenileme", keyOk && PosRepo.Device(device.Id)!.DeviceKey == newKey && newKey != device.DeviceKey
            && PosRepo.Device(device.Id)!.ReceiptPrefix == "TST");

        // POS satış fişi: Perakende Müşteri'ye 2 adet; veresiye müşteriye 5 adet
        var prod = new Product { Name = "POS Ürünü", Code = "POS1", UnitId = 1, VatRate = 20, SalePrice = 50, PosQuick = true };
        // Saved without barcodes or images; the PosQuick flag must persist.
        Repo.Save(prod, Array.Empty<string>(), Array.Empty<byte[]>());
        Check("Products.PosQuick kaydı", Repo.Product(prod.Id)!.PosQuick);

        var ps = DocumentService.New(DocType.PerakendeSatis);
        // No PartyId is set, so the saved document must pick up the walk-in party.
        DocumentService.Save(ps, new List<DocumentLine> { new() { ProductId = prod.Id, Description = "POS Ürünü", Quantity = 2, UnitId = 1, UnitPrice = 50, VatRate = 20 } });
        var (doc, lines) = DocumentService.Load(ps.Id);
        // 2 × 50 = 100 plus 20 % VAT = 120. The number starts with PSX and the current year, and
        // stock goes to −2 because this product never received stock; the sale is not blocked by a
        // negative balance.
        Check("POS fişi kaydı (tür 20, Perakende Müşteri)", doc.DocType == DocType.PerakendeSatis && doc.PartyId == walkIn
            && doc.GrandTotal == 120m && lines.Count == 1 && ps.No.StartsWith("PSX" + DateTime.Today.Year)
            && Repo.StockOf(prod.Id) == -2);

        var creditCustomer = new Party { Title = "POS Veresiye Müşteri", Kind = PartyKind.Musteri };
        Repo.Save(creditCustomer);
        var psOpen = DocumentService.New(DocType.PerakendeSatis);
        psOpen.PartyId = creditCustomer.Id;
        DocumentService.Save(psOpen, new List<DocumentLine> { new() { ProductId = prod.Id, Quantity = 5, UnitId = 1, UnitPrice = 50, VatRate = 20 } });
        // 5 × 50 = 250 plus 20 % VAT = 300 on the credit customer's balance, so document type 20
        // counts as a receivable.
        Check("cari bakiyesi tür 20'yi sayar", Repo.Party(psOpen.PartyId!.Value).Balance == 300m);

        // Kasa tahsilatı (POS açıklamasıyla)
        Repo.Save(new CashMove { Kind = CashMoveKind.Tahsilat, AccountId = 1, PartyId = psOpen.PartyId, Amount = 100,
                                 DocNo = psOpen.No, Description = "POS satış (Nakit) - Test Kasa" });
        // 300 − 100 = 200; DocNo ties this collection to the receipt.
        Check("POS tahsilatı sonrası bakiye", Repo.Party(psOpen.PartyId!.Value).Balance == 200m);
        // Today's POS sales list must match the collection to the receipt and report 100 paid and
        // 200 remaining.
        var row = PosRepo.Sales(DateTime.Today, DateTime.Today).Single(x => x.Id == psOpen.Id);
        Check("POS satış listesi (tahsil edilen / kalan)", row.Paid == 100m && row.Remaining == 200m
            && row.PartyTitle == "POS Veresiye Müşteri");
        // The receipt must appear in the customer statement as a 300 debit with the POS sales type
        // label.
        Check("cari ekstresi tür 20", Repo.Statement(psOpen.PartyId!.Value).Any(r => r.No == psOpen.No && r.Debit == 300
            && r.Type == "Perakende Satış (POS)"));

        // Konsol raporu (ReportRepo tür 20'yi kapsar)
        var f = new ReportRepo.Filter(DateTime.Today, DateTime.Today, null, null, null);
        // The sales reports include type 20: the credit receipt's document total of 300 and the
        // walk-in receipt's net line amount of 100.
        Check("satış raporu tür 20'yi içerir", ReportRepo.SaleDocs(f).Any(d => d.Id == psOpen.Id && d.Total == 300)
            && ReportRepo.SaleLines(f).Any(l => l.DocId == ps.Id && l.Amount == 100));
        // The two receipts carry 20 + 50 = 70 VAT at 20 %; the bound uses >= because ReportChecks
        // has already added more 20 % sales today.
        Check("KDV özeti tür 20'yi içerir", ReportRepo.VatSummary(f).Single(r => r.Rate == 20).SalesVat >= 70);
        var dashPos = Repo.Dashboard(DateTime.Today, DateTime.Today);
        // Today's dashboard sales include both receipts, 120 + 300 = 420, on top of earlier sales,
        // and the bucket sum must equal the total.
        Check("panel satış toplamı tür 20'yi içerir", dashPos.Series.Sum(x => x.Sales) == dashPos.Sales
            && dashPos.Sales >= 420);

        // ExternalId: dolu değer benzersiz olmalı; fiş düzenlenince korunmalı
        using (var cn = Db.Open())
        {
            // ExternalId is written by plain SQL; the same value on a second document must violate
            // the unique index.
            cn.Execute("UPDATE Documents SET ExternalId='SELFTEST-1' WHERE Id=@Id", new { Id = ps.Id });
            bool dupRejected = false;
            try { cn.Execute("UPDATE Documents SET ExternalId='SELFTEST-1' WHERE Id=@Id", new { Id = psOpen.Id }); }
            catch (Microsoft.Data.Sqlite.SqliteException) { dupRejected = true; }
            Check("ExternalId benzersiz", dupRejected);
        }
        // Re-saving the loaded walk-in receipt through DocumentService must keep the ExternalId
        // that was set outside it.
        DocumentService.Save(doc, lines);   // ExternalId dolu fiş kaydedilince korunmalı
        Check("düzenlemede ExternalId korunur", DocumentService.Load(ps.Id).Doc.ExternalId == "SELFTEST-1");

        // Silme: yan tahsilat birlikte silinir
        DocumentService.Delete(psOpen.Id);
        // Deleting the credit receipt also removes the collection linked by DocNo, so the
        // customer's balance returns to 0 and the statement is empty.
        Check("POS fişi silme (POS tahsilatı ile)", Repo.Party(psOpen.PartyId.Value).Balance == 0
            && Repo.Statement(psOpen.PartyId.Value).Count == 0);

        // Kasiyer/cihaz silme
        Check("kasiyer/cihaz silme", Try(() => PosRepo.DeleteCashier(cashier.Id)) && Try(() => PosRepo.DeleteDevice(device.Id))
            && PosRepo.Device(device.Id) == null);

        // INI okuma/yazma (yorumlar korunur) ve göreli veritabanı yolu
        string ini = Path.Combine(AppContext.BaseDirectory, "selftest.ini");
        try
        {
            // The seed file has comments, a blank line and an empty value, so Write must update
            // keys in place without dropping the comment lines.
            File.WriteAllText(ini, "; yorum\n[Database]\n; açıklama\nPath=eski.db\n\n[Device]\nDeviceKey=\n");
            LordeVio.Licensing.IniFile.Write(ini, "Database", "Path", @"\\sunucu\paylaşım\belvoro.db");
            LordeVio.Licensing.IniFile.Write(ini, "Device", "DeviceKey", "1.ABCDEF12");
            // Read matches section and key names regardless of case, and a UNC path with
            // backslashes round-trips unchanged.
            Check("INI okuma/yazma", LordeVio.Licensing.IniFile.Read(ini, "database", "path") == @"\\sunucu\paylaşım\belvoro.db"
                && LordeVio.Licensing.IniFile.Read(ini, "Device", "DeviceKey") == "1.ABCDEF12"
                && File.ReadAllText(ini).Contains("; açıklama"));
            // A bare file name resolves against the application directory, and an absolute path
            // comes back as given.
            Check("DbConfig göreli yol çözümleme", DbConfig.Resolve("belvoro.db") == Path.Combine(AppContext.BaseDirectory, "belvoro.db")
                && DbConfig.Resolve(@"C:\x\y.db") == @"C:\x\y.db");
        }
        finally
        {
            // Cleanup errors are ignored so they cannot mask a check result.
            try { File.Delete(ini); } catch { }
        }
    }

    /// <summary>
    /// Reports whether the action completed without throwing; any exception is discarded.
    /// </summary>
    private static bool Try(Action a)
    {
        try { a(); return true; }
        catch { return false; }
    }

    /// <summary>Konsol raporlarının (ReportsView) maliyet, kâr, KDV, yaşlandırma ve dışa aktarma denetimi.</summary>
    private static void ReportChecks(Action<string, bool> Check)
    {
        // All report documents are dated today, so one-day filters capture them.
        var now = DateTime.Today;
        var rcat = new Category { Name = "Rapor Test" };
        Repo.Save(rcat);
        // A PurchasePrice of 999, far from the document prices, shows that the average cost below
        // comes from purchase documents and not from the product card.
        var rp = new Product { Name = "Rapor Ürünü", Code = "RPR1", CategoryId = rcat.Id, UnitId = 1, VatRate = 20, PurchasePrice = 999, SalePrice = 100 };
        Repo.Save(rp, Array.Empty<string>(), Array.Empty<byte[]>());
        var rsupp = new Party { Title = "Rapor Tedarikçi", Kind = PartyKind.Tedarikci };
        Repo.Save(rsupp);
        var rpc = new Party { Title = "Rapor Müşteri", Kind = PartyKind.Musteri };
        Repo.Save(rpc);
        // 10 × 50 ve 10 × 70 alış (ağırlıklı ort. 60); 5 × 60 alış iadesi
        SaveDocument(DocType.AlisFatura, rsupp.Id, now, 10, 50, 20, rp.Id);
        SaveDocument(DocType.AlisFatura, rsupp.Id, now, 10, 70, 20, rp.Id);
        // Returning 5 at 60 leaves the average at 60 whether or not returns enter it: (1200 − 300)
        // / 15 = 60.
        SaveDocument(DocType.AlisIadeFatura, rsupp.Id, now, 5, 60, 20, rp.Id);
        SaveDocument(DocType.SatisFatura, rpc.Id, now, 8, 100, 20, rp.Id);      // 8 × 100 satış
        SaveDocument(DocType.SatisIadeFatura, rpc.Id, now, 2, 100, 20, rp.Id);  // 2 × 100 iade → net 6 × 100
        // The 120 expense carries 20 % VAT, which appears as 20 of expense VAT in the summary
        // below.
        Repo.Save(new Expense { CategoryId = 1, AccountId = 1, Amount = 120, VatRate = 20, Description = "Rapor masrafı" });

        // The filter is limited to today and the report category, so only the report product shows
        // in product-level reports.
        var f = new ReportRepo.Filter(now, now, null, rcat.Id, null);
        var avgCosts = ReportRepo.AvgCosts(now);
        // (10 × 50 + 10 × 70) / 20 = 60.
        Check("rapor: ağırlıklı ort. maliyet", avgCosts[rp.Id] == 60);
        var byProduct = ReportRepo.SalesByProduct(f);
        // Net of returns: 8 − 2 = 6 units, an amount of 600, VAT of 120 and a total of 720. As the
        // only product in its category, it has a 100 % share.
        Check("rapor: ürün bazında satış (net)", byProduct.Count == 1 && byProduct[0].Qty == 6 && byProduct[0].Amount == 600
            && byProduct[0].Vat == 120 && byProduct[0].Total == 720 && byProduct[0].Share == 100);
        // Cost 6 × 60 = 360, profit 600 − 360 = 240, margin 240 / 600 = 40 %.
        Check("rapor: brüt kâr", byProduct[0].Cost == 360 && byProduct[0].Profit == 240 && byProduct[0].Margin == 40);
        var inv = ReportRepo.ProfitByInvoice(f);
        // One row per invoice, the sale and the return, with the return carrying an amount of −200
        // and a cost of −120 (2 × 60).
        Check("rapor: fatura bazında kârlılık", inv.Count == 2 && inv.Sum(r => r.Profit) == 240
            && inv.Any(r => r.Amount == -200 && r.Cost == -120));
        var vat = ReportRepo.VatSummary(new ReportRepo.Filter(now, now, null, null, null));
        var v20 = vat.Single(r => r.Rate == 20);
        // Without a category filter, the earlier water invoice adds 11.40 of output VAT at 10 %,
        // giving 120 + 11.40 = 131.40. Input VAT is 240 on purchases − 60 on the return + 20 on
        // the expense = 200, so the difference is 131.40 − 200 = −68.60.
        Check("rapor: KDV özeti", vat.Sum(r => r.Output) == 131.40m && v20.Output == 120 && v20.PurchaseVat == 240
            && v20.PurchaseReturnVat == 60 && v20.ExpenseVat == 20 && vat.Sum(r => r.Input) == 200 && vat.Sum(r => r.Difference) == -68.60m);

        // Alacak yaşlandırma: 1000 (100 gün), 500 (45 gün), 300 (10 gün) satış; 1200 tahsilat en eskiden kapanır
        var ragp = new Party { Title = "Yaşlandırma Müşteri", Kind = PartyKind.Musteri };
        Repo.Save(ragp);
        // Service lines with no product and 0 VAT, backdated so that each invoice falls into a
        // different age band.
        SaveDocument(DocType.SatisFatura, ragp.Id, now.AddDays(-100), 1, 1000, 0);
        SaveDocument(DocType.SatisFatura, ragp.Id, now.AddDays(-45), 1, 500, 0);
        SaveDocument(DocType.SatisFatura, ragp.Id, now.AddDays(-10), 1, 300, 0);
        Repo.Save(new CashMove { Kind = CashMoveKind.Tahsilat, AccountId = 1, PartyId = ragp.Id, Amount = 1200 });
        // Applying 1200 oldest-first clears the 1000 and 200 of the 500, leaving 300 in 31–60 days
        // and 300 in 0–30 days. The total of 600 equals the balance 1800 − 1200, and the oldest
        // open invoice is the one from 45 days ago.
        var ag = ReportRepo.ReceivableAging(now, ragp.Id);
        Check("rapor: alacak yaşlandırma (FIFO)", ag.Count == 1 && ag[0].D0_30 == 300 && ag[0].D31_60 == 300 && ag[0].D61_90 == 0
            && ag[0].D90 == 0 && ag[0].Total == Repo.Party(ragp.Id).Balance && ag[0].Oldest == now.AddDays(-45));
        // As of 50 days ago only the 1000 invoice exists, then 50 days old, and the later
        // collection does not yet apply.
        var agPast = ReportRepo.ReceivableAging(now.AddDays(-50), ragp.Id);
        Check("rapor: yaşlandırma geçmiş tarih", agPast.Count == 1 && agPast[0].D31_60 == 1000 && agPast[0].Total == 1000);

        // Gelir-gider tablosu: satılan malın maliyetiyle brüt kâr 240
        var stmt = ReportRepo.IncomeStatement(f);
        // Uses the category filter; gross profit is sales less the cost of goods sold, the same
        // 240 as above.
        Check("rapor: gelir-gider brüt kâr", stmt.First(l => l.Item == "Brüt kâr").Amount == 240);

        // Tüm rapor tanımları: çalışır; CSV ; ayraçlı, ondalık virgül + TOPLAM satırı; HTML yazdırma üretir
        foreach (var (rs, _) in ReportsView.Sections)
            foreach (var d in ReportsView.Definitions(rs))
            {
                // Each definition runs over a one-year range with shared parameters; a throw here
                // reaches Run's catch and fails the run.
                var pp = new RP(new ReportRepo.Filter(now.AddYears(-1), now, null, null, null), ReportRepo.Bucket.Ay, 10, true, 90);
                var rws = ReportsView.ToRows(d, d.Run(pp));              // hata fırlatırsa test başarısız olur
                // Passing true logs an OK line with the row count for each report.
                Check($"rapor çalışır: {d.Title} ({rws.Count} satır)", true);
            }
        var salesByProduct = ReportsView.Definitions("sales").First(d => d.Key == "salesByProduct");
        // Re-runs the product sales report with the category filter so only the report product
        // appears.
        var rows = ReportsView.ToRows(salesByProduct, salesByProduct.Run(new RP(f, ReportRepo.Bucket.Gun, 10, true, 90)));
        string csv = ReportsView.ToCsv(salesByProduct, rows);
        // The CSV uses semicolons and decimal commas with two decimals, and it ends with a TOPLAM
        // row that sums the numeric columns.
        Check("rapor: CSV (; ayraç, ondalık virgül, toplam satırı)", csv.StartsWith("Kod;Ürün;Birim;Miktar;Tutar;KDV;Toplam;Pay %")
            && csv.Contains("RPR1;Rapor Ürünü;Adet;6,00;600,00;120,00;720,00;100")
            && csv.Contains("TOPLAM;;;6,00;600,00;120,00;720,00;100"));
        // The print HTML must show the amount with the same decimal comma.
        Check("rapor: HTML yazdırma", ReportsView.ToHtml(salesByProduct, rows, "test").Contains("600,00"));
    }
    /// <summary>
    /// Creates and saves a one-line document of the given type, party and date; VAT defaults to 20,
    /// and without a product the line is described as a service.
    /// </summary>
    internal static void SaveDocument(DocType t, long party, DateTime date, decimal qty, decimal price, decimal vat = 20m, long? product = null)
    {
        var d = DocumentService.New(t);
        d.PartyId = party;
        d.Date = date;
        DocumentService.Save(d, new List<DocumentLine>
        {
            new() { ProductId = product, Description = product is null ? "Hizmet" : "Rapor Ürünü", Quantity = qty, UnitId = 1, UnitPrice = price, VatRate = vat }
        });
    }
}
