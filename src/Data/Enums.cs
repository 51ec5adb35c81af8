/*
 * Declares five enumerations whose members all carry explicit integer values, so their numbers do
 * not shift if members are reordered.
 */
namespace BelvoRo.Data
{
    public enum PartyKind { Musteri = 0, Tedarikci = 1, Her_Ikisi = 2 }
    /// <summary>
    /// Values run 1–6, 10–14 and 20 with gaps, so casting an arbitrary integer may yield an
    /// undeclared value.
    /// </summary>
    public enum DocType
    {
        SatisFatura = 1, AlisFatura = 2, SatisIadeFatura = 3, AlisIadeFatura = 4,
        GidenIrsaliye = 5, GelenIrsaliye = 6,
        AcilisFisi = 10, SayimFisi = 11, SayimFazlasi = 12, SayimEksigi = 13, TransferFisi = 14,
        PerakendeSatis = 20
    }
    public enum EStatus { Yok = 0, Taslak = 1, Gonderildi = 2, Basarili = 3, Hata = 4, Iptal = 5 }
    public enum CashMoveKind { Tahsilat = 0, Odeme = 1, Gelir = 2, Gider = 3, Virman = 4, Masraf = 5, Acilis = 6 }
    public enum CashAccountType { Kasa = 0, Banka = 1, KrediKarti = 2, Cek = 3, Senet = 4, KendiCekimiz = 5, KendiSenedimiz = 6, ProtestoluCek = 7, ProtestoluSenet = 8 }
}
